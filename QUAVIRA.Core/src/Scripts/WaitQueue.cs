using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace QUAVIRA.Core.Scripts;

// Wait-queue bookkeeping.  Each fresh entry's Word10 is cleared on insert, and a change of membership
// re-copies the entries' words.
public sealed class WaitQueue : Collection<ScriptWait>
{
    const int QueueSize = 16;

    /// <summary>
    /// Only the first 16 waits have an entry.
    /// </summary>
    readonly WaitEntry[] _entries = new WaitEntry[QueueSize];

    /// <summary>The saved queue image, taken in ahead of InsertItem's clear.</summary>
    public void TakeEntries(System.Collections.Generic.IReadOnlyList<WaitEntry> entries)
    {
        // At most 16 entries are taken; any others are ignored.
        for (int i = 0; i < _entries.Length && i < entries.Count; i++) _entries[i] = entries[i];
    }

    public WaitEntry[] EntriesNow() { Keep(); return _entries.ToArray(); }

    protected override void InsertItem(int index, ScriptWait item)
    {
        Keep();
        base.InsertItem(index, item);
        // Only Word10 of the slot at index is cleared; Keep then rewrites the four mirrored
        // fields.
        if (index < QueueSize) _entries[index] = _entries[index] with { Word10 = 0 };
        Keep();
    }

    protected override void RemoveItem(int index)
    {
        Keep();
        // Shifts the entries after the removed one down by one.
        int last = Math.Min(Count, QueueSize) - 1;
        // With five waits and index 1 removed, entries 2 to 4 move to 1 to 3; entry 4 keeps its
        // old contents.
        if (index < QueueSize) Array.Copy(_entries, index + 1, _entries, index, Math.Max(0, last - index));
        // No Keep follows the removal.
        base.RemoveItem(index);
    }

    protected override void SetItem(int index, ScriptWait item) { base.SetItem(index, item); Keep(); }
    /// <summary>
    /// The entries keep their contents after a clear.
    /// </summary>
    protected override void ClearItems() { Keep(); base.ClearItems(); }

    void Keep()
    {
        for (int i = 0; i < Count && i < QueueSize; i++)
        {
            var w = this[i];
            // Word10 and Word14 are never rewritten here.
            _entries[i] = _entries[i] with { Member = w.Member, Kind = w.Kind, Resume = w.Resume, MsLeft = w.MsLeft };
        }
    }
}
