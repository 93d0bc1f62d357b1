namespace QUAVIRA.Content.Saves;

/// <summary>
/// One per-level overlay: its objects, creatures, hold triggers and NPCs.
/// </summary>
public sealed record LevelSegment(
    int FirstObject,
    int ObjectCount,
    IReadOnlyList<SegmentObject> Objects,
    int CreatureCount,
    IReadOnlyList<HoldTrigger> HoldTriggers,
    IReadOnlyList<SegmentCreature> Creatures,
    IReadOnlyList<SegmentNpc> Npcs) {
    /// <summary>The per-object tags; empty when absent.</summary>
    public IReadOnlyList<int> ObjectTags { get; init; } = [];
    /// <summary>The BSP object entries; empty when absent.</summary>
    public IReadOnlyList<int> BspObjectFirst { get; init; } = [];
    /// <summary>The level's event volumes, if saved.</summary>
    public SegmentEvents? Events { get; init; }
    /// <summary>The level's message-id bank, if saved.</summary>
    public SavedMessageIds? MessageIds { get; init; }

    /// <summary>
    /// The trailing payload, decoded but not consumed.
    /// </summary>
    internal SegmentBytes? Unread { get; init; }
}
