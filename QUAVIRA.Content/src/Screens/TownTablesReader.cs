/*
 * Reads three towns' shop and gate lists, plus one 32-bit start frame, from fixed positions in the
 * executable image. Each town's list sits right after the previous town's, so town t starts at the
 * base plus words * 2 * t bytes; for example, town 2's shops begin 72 bytes past Shops.
 */
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Content.Screens;

/// <summary>Reads a game's town tables from its executable.</summary>
public static class TownTablesReader
{
    private const uint Shops = 0x5EAA96;
    private const uint Gates = 0x5EAB02;
    private const uint StartFrame = 0x5EAB24;
    private const int ShopWords = 18;
    private const int GateWords = 3;
    private const int Towns = 3;
    private const ushort End = 0xFFFF;

    /// <summary>Reads them from a game's executable.</summary>
    public static TownMapTables Read(ExeImage exe)
    {
        var shops = new List<IReadOnlyList<ushort>>();
        for (int town = 0; town < Towns; town++)
            shops.Add(List(exe, (uint)(Shops + ShopWords * 2 * town), ShopWords));
        var gates = new List<IReadOnlyList<ushort>>();
        for (int town = 0; town < Towns; town++)
            gates.Add(List(exe, (uint)(Gates + GateWords * 2 * town), GateWords));
        return new([.. shops], [.. gates], exe.ReaderAt(StartFrame, 4).ReadInt32());
    }

    /// <summary>A run of words' values, up to the terminating one, which is dropped.</summary>
    private static IReadOnlyList<ushort> List(ExeImage exe, uint at, int words)
    {
        // Reading stops at the first 0xFFFF word, which is dropped; if none appears, all the words
        // are kept, so a list holds from 0 up to words values.
        var exeReader = exe.ReaderAt(at, words * 2);
        var list = new List<ushort>();
        for (int i = 0; i < words; i++)
        {
            ushort value = exeReader.ReadUInt16();
            if (value == End) break;
            list.Add(value);
        }
        return list;
    }
}
