using QUAVIRA.Core.Events;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// The pool and fire kinds (<c>dd!</c> 6138428 and 6139068, FUN_0056c780, thirty-two 20-byte
/// entries each). The final word is a mode mask: the one-time maze kinds are 8, the refilling
/// pools 9, and the indoor fires 0xA (survive exiting, don't exist outdoors); the maze keys'
/// own mode 4 appears on an unused pool kind.
/// </summary>
public static class HazardTablesReader
{
    public const int EntryCount = 32;

    private const uint Pools = 6138428;
    private const uint Fires = 6139068;
    private const int EntryBytes = 20;

    /// <summary>The thirty-two pool kinds.</summary>
    public static HazardKind[] ReadPools(ExeImage exe) => Read(exe, Pools);

    /// <summary>The thirty-two fire kinds.</summary>
    public static HazardKind[] ReadFires(ExeImage exe) => Read(exe, Fires);

    private static HazardKind[] Read(ExeImage exe, uint table)
    {
        // 32 entries × 20 bytes = 640 bytes per table.
        var reader = exe.ReaderAt(table, EntryCount * EntryBytes);
        var kinds = new HazardKind[EntryCount];
        for (var i = 0; i < kinds.Length; i++)
        {
            var model = reader.ReadInt32();
            var power = reader.ReadInt32();
            var resetExtra = reader.ReadInt32();
            var startFrame = reader.ReadInt16();
            // The layout is 4+4+4+2+2+4 = 20 bytes, and the final dword is the mode mask.
            reader.ReadInt16(); // padding
            // C# evaluates arguments left to right, so the mode mask is read after startFrame and
            // the padding.
            kinds[i] = new HazardKind(model, power, resetExtra, startFrame, reader.ReadInt32());
        }
        return kinds;
    }
}
