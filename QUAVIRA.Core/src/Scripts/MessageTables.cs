namespace QUAVIRA.Core.Scripts;

/// <summary>
/// The two tables a level's dialogue writes into: which messages the
/// player knows and which NPC speaks each, and the messages in queue.
/// </summary>
public sealed class MessageTables
{
    /// Clear what an earlier level left.
    public void ClearForGuildmaster()
    {
        // Both methods start the id count at 1, not 0.
        Ids.Last = 1;
        Array.Clear(Ids.Ids);
        Queue.Clear();
    }

    /// Load this level's messages: the id half is its saved rows (none on
    /// a first entry), the queue half its queued entries.
    public void EnterLevel(int? last, IReadOnlyList<int> ids, IReadOnlyList<int> speakers,
                           int queued, IReadOnlyList<NpcMessage>? places)
    {
        Ids.Last = 1;
        Queue.Clear();
        // A null count means the first entry, and the id and queue tables stay empty.
        if (last is not int l) return;
        Ids.Take(l, ids, speakers);
        // The queue is filled only when there is a positive count and place data to go with it.
        if (queued > 0 && places is not null) Queue.Take(queued, places);
    }

    public DialogueIds Ids
    {
        get;
    } = new();
    public NpcMessageQueue Queue
    {
        get;
    } = new();
}
