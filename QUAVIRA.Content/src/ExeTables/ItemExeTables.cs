using System.Text;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// The item tables the inventory shows from: the 246 icon names with sizes, the thirty-eight
/// drag icons, and the spell places (Q18). The GOG build's icon table has 246 rows of a name
/// pointer and a size (Q-G10).
/// </summary>
public static class ItemExeTables
{
    public const int Icons = 246;

    /// <summary>The icon rows, .exe 6101056 (8 bytes each).</summary>
    private const uint IconTable = 6101056;

    /// <summary>The thirty-eight drag-icon names, .exe 6103024 (4-byte pointers).</summary>
    private const uint DragIconTable = 6103024;

    public const int DragIcons = 38;

    private const int IconRow = 8; // [4] name pointer, [4] pixel size
    private const int WidthAt = 4;
    private const int HeightAt = 5;

    /// <summary>The 246 icon sizes, the width byte at +4 and the height byte at +5 of each
    /// row (Q18.1).</summary>
    public static IReadOnlyList<IconSize> IconSizes(ExeImage exe)
    {
        // 246 rows × 8 bytes = 1968 bytes.
        var reader = exe.ReaderAt(IconTable, Icons * IconRow);
        var sizes = new IconSize[Icons];
        for (var i = 0; i < Icons; i++)
        {
            // Each row is walked as pointer 4 bytes, width 1, height 1, then 2 skipped, for 8
            // bytes. Arguments are evaluated left to right, so width is read before height.
            reader.Skip(WidthAt);
            sizes[i] = new IconSize(reader.ReadByte(), reader.ReadByte());
            reader.Skip(2);
        }
        return sizes;
    }

    /// <summary>The 246 icons archive names (their item inspect text in string RGN 12000).</summary>
    public static IReadOnlyList<string> IconNames(ExeImage exe)
    {
        var reader = exe.ReaderAt(IconTable, Icons * IconRow);
        var names = new string[Icons];
        for (var i = 0; i < Icons; i++)
        {
            // The pointer is a virtual address. A fixed 32 bytes are taken, so all of them must
            // fall in one section or the read throws, even for a short name.
            var name = exe.Bytes(reader.ReadUInt32(), 32);
            // This skips the 4 size bytes to reach the next row.
            reader.Skip(IconRow - 4);
            var nul = name.IndexOf((byte)0);
            // A name with no NUL within 32 bytes keeps all 32 bytes.
            names[i] = Encoding.ASCII.GetString(nul < 0 ? name : name[..nul]);
        }
        return names;
    }

    /// <summary>The thirty-eight drag-icon names, each read from a pointer in the drag-icon
    /// table and cut at its first NUL.</summary>
    public static IReadOnlyList<string> DragIconNames(ExeImage exe)
    {
        // 38 pointers × 4 bytes = 152 bytes.
        var pointers = exe.Bytes(DragIconTable, DragIcons * 4);
        var names = new string[DragIcons];
        for (var i = 0; i < DragIcons; i++)
        {
            var name = exe.Bytes(BitConverter.ToUInt32(pointers.Slice(i * 4, 4)), 32);
            var nul = name.IndexOf((byte)0);
            names[i] = Encoding.ASCII.GetString(nul < 0 ? name : name[..nul]);
        }
        return names;
    }

    /// <summary>The spell places the inventory's spell window reads (Q18), one per spell
    /// record.</summary>
    public static IReadOnlyList<SpellPlace> SpellPlaces(IReadOnlyList<SpellRecord> spells) =>
        [.. spells.Select(s => new SpellPlace(s.Id, (sbyte)s.School, s.Level, s.Slot, s.ManaCost, s.NeedsTarget))];
}
