/*
 * Keeps a fixed array of 129 message slots in step with the collection's items. Keep copies each
 * item's fields into the slot at its index, so PlacesNow can hand out a snapshot and Take can
 * rebuild the items from one. The overrides call Keep around each base change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace QUAVIRA.Core.Scripts;

// The pending-message queue.  A Collection<T> whose overrides keep _places shadowing the first 129 slots.
public sealed class NpcMessageQueue : Collection<NpcMessage>
{
    public const int Places = 129;
    public const int MostQueued = 127;
    const int TextsCleared = 128;

    /// <summary>
    /// Slots are filled in place by CopyFrom and never replaced, so a slot keeps the fields of the
    /// last item copied into it after that item leaves.
    /// </summary>
    readonly NpcMessage[] _places = Enumerable.Range(0, Places).Select(_ => new NpcMessage { Npc = 0, Member = 0, Line = 0 }).ToArray();

    public void MoveToFront(int index)
    {
        if (index == 0) return;
        Keep();
        var item = this[index];
        // Copies the moved item into the slot just past the items before the shuffle. For example,
        // with Count 3, moving index 2 fills slot 3.
        if (Count < Places) _places[Count].CopyFrom(item);
        base.RemoveItem(index);
        base.InsertItem(0, item);
        Keep();
    }

    // Copies of every place slot, the queued items first.
    public NpcMessage[] PlacesNow()
    {
        Keep();
        return _places.Select(p => p.Copy()).ToArray();
    }

    public void Take(int count, IReadOnlyList<NpcMessage> places)
    {
        base.ClearItems();
        for (int i = 0; i < Places && i < places.Count; i++) _places[i].CopyFrom(places[i]);
        // Rebuilds the items as copies of the first count slots, through base.InsertItem so Keep
        // does not run midway.
        for (int i = 0; i < count && i < Places; i++) base.InsertItem(i, _places[i].Copy());
    }

    protected override void InsertItem(int index, NpcMessage item) { Keep(); base.InsertItem(index, item); Keep(); }
    protected override void RemoveItem(int index) { Keep(); base.RemoveItem(index); Keep(); if (Count < Places) _places[Count].Text = null; }
    protected override void SetItem(int index, NpcMessage item) { base.SetItem(index, item); Keep(); }
    protected override void ClearItems()
    {
        Keep(); base.ClearItems();
        for (int i = 0; i < TextsCleared; i++) _places[i].Text = null;
    }
    void Keep() { for (int i = 0; i < Count && i < Places; i++) _places[i].CopyFrom(this[i]); }
}
