using QUAVIRA.Core.Physics;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// Reads the 7-entry animated-water wave table.
/// </summary>
public static class WaterTableReader
{
    /// <summary>Table count.</summary>
    public const int TableCount = 7;

    /// <summary>
    /// Each entry is 16 bytes: two ints followed by two floats.
    /// </summary>
    private const uint Tables = 0x005E8F1C;
    private const int EntryBytes = 16;

    /// <summary>Reads the 7 entries verbatim.</summary>
    public static WaveTable[] Read(ExeImage exe)
    {
        ByteReader rows = exe.ReaderAt(Tables, TableCount * EntryBytes);
        WaveTable[] result = new WaveTable[TableCount];
        for (int i = 0; i < TableCount; i++)
        {
            // C# evaluates arguments left to right, so they take the bytes at offsets 0, 4, 8 and
            // 12 in order.
            result[i] = new WaveTable(rows.ReadInt32(), rows.ReadInt32(), rows.ReadSingle(), rows.ReadSingle());
        }

        return result;
    }
}
