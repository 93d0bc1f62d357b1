namespace QUAVIRA.Content.Saves;

/// <summary>
/// A level's message-id bank: the last id, the ids and their NPCs.
/// </summary>
public sealed record SavedMessageIds(
    int Last,
    IReadOnlyList<int> Ids,
    IReadOnlyList<int> Npcs) {
    /// <summary>The fixed capacity of both banks.</summary>
    public const int Count = 256;

    /// <summary>The number of queued cross-level messages.</summary>
    public int Queued { get; init; }

    /// <summary>
    /// The cross-level message queue's placements.
    /// </summary>
    public IReadOnlyList<QUAVIRA.Core.Scripts.NpcMessage>? Places { get; init; }
}
