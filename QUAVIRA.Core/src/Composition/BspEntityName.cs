namespace QUAVIRA.Core.Composition;

/// <summary>
/// An entity name saved with the level, keyed by spoke and packed value.
/// </summary>
public sealed record BspEntityName(int Spoke, int Packed, string Name)
{
    /// <summary>
    /// KeyOf gives bits 16 to 23 times 100000, plus the low 16 bits; higher bits are dropped.
    /// Example: 0x030005 gives 300005. The index stays under 65536, so type bands never overlap.
    /// </summary>
    private const uint TypeMask = 0xFF0000;
    private const uint KeyBase = 100000;
    private const uint IndexMask = 0xFFFF;

    /// <summary>
    /// The key of a full target value in the table.
    /// </summary>
    public static int KeyOf(uint target) =>
        (int)(((target & TypeMask) >>> 16) * KeyBase
            + (target & IndexMask));

    /// <summary>
    /// The name for a key, empty where none was saved.
    /// </summary>
    public static string Of(IReadOnlyList<BspEntityName> table, int spoke, int packed)
    {
        // The first matching record wins, so later duplicates are never returned.
        return table.FirstOrDefault(r => r.Spoke == spoke && r.Packed == packed)?.Name ?? "";
    }
}
