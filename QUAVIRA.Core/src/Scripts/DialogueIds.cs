namespace QUAVIRA.Core.Scripts;

/// <summary>
/// The id printer's table.
///
/// Scripted dialogue that calls page the player with a button. The button returns to at once;
/// the body carries on afterwards. So this allocates an id and stores the reply to send.
///
/// The clear is the read end: 135E5695, the sweep on a new conversation.
/// </summary>
public sealed class DialogueIds
{
    /// <summary>
    /// 135f.4e99:48e3 — the last number handed out.
    ///
    /// A number, not a flag: it is only ever compared against zero, and scripts read it raw.
    /// </summary>
    public int Last { get; set; } = 1;

    /// <summary>135f.4d3f:030b, slot = 5*20+10, the ids.</summary>
    public int[] Ids { get; } = new int[256];

    /// <summary>135f.4d3f:030d, slot = 5*21+2, the ids' speakers.</summary>
    public int[] Speakers { get; } = new int[256];

    /// <summary>
    /// Restore the table: the last number, then the ids and their speakers, slot by slot;
    /// slots past the given lists are cleared.
    /// </summary>
    public void Take(int last, System.Collections.Generic.IReadOnlyList<int> ids,
        System.Collections.Generic.IReadOnlyList<int> speakers)
    {
        // Restoring overwrites every slot, so no id from an earlier table survives. Lists longer
        // than the 256 slots are cut short, and missing entries read as free.
        Last = last;
        for (var slot = 0; slot < Ids.Length; slot++)
        {
            Ids[slot] = slot < ids.Count ? ids[slot] : 0;
            Speakers[slot] = slot < speakers.Count ? speakers[slot] : 0;
        }
    }

    /// <summary>
    /// Allocate an id, but only to a call that wants a page.
    ///
    /// One without forwards nothing and gets none.
    ///
    /// The counter walks and wraps to one.
    /// </summary>
    public int Allocate(int resume, int speaker)
    {
        // A zero resume means the call wants no page. It gets id zero, and the counter does not
        // move.
        if (resume == 0)
            return 0;

        var n = Last + 1;
        // Last never rests on zero or below: if the increment overflows, the counter starts again
        // at one.
        Last = n > 0 ? n : 1;
        Add(n, speaker);
        return n;
    }

    /// <summary>Store a reply in a free slot; no free slot, nothing is stored.</summary>
    public void Add(int id, int speaker)
    {
        // Zero marks a free slot, so the lowest empty slot is filled first and a full table drops
        // the reply.
        var free = System.Array.IndexOf(Ids, 0);
        if (free < 0) return;
        Ids[free] = id;
        Speakers[free] = speaker;
    }

    /// <summary>
    /// Dispatch scans upward and takes the first stored match.
    ///
    /// The slot is cleared on the way back.
    /// </summary>
    public bool Take(int id)
    {
        // Id zero never matches, because zero means free. Duplicates are cleared lowest slot
        // first, one per call. The speaker stays in place.
        var slot = id == 0 ? -1 : System.Array.IndexOf(Ids, id);
        if (slot < 0) return false;
        Ids[slot] = 0;
        return true;
    }
}
