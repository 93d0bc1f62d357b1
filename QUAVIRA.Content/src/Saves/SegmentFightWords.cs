namespace QUAVIRA.Content.Saves;

/// <summary>
/// A creature's combat loadout: its equipment and inventory entries, the
/// thrown word and the damagers byte.
/// </summary>
public sealed record SegmentFightWords(
    IReadOnlyList<short> Equipment,
    IReadOnlyList<short> Inventory,
    int ThrownWord,
    byte Damagers);
