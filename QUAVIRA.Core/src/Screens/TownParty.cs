using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// Who travels: up to six slots, each holding a member's record, and the order the members
/// travel in.
/// </summary>
public sealed class TownParty : ITownParty
{
    /// <summary>The slots.</summary>
    public const int Size = 6;

    /// <summary>
    /// Holds slot numbers in travel order. Add only hands out a slot whose record is null, so no
    /// slot appears twice.
    /// </summary>
    readonly List<int> _order = new();

    /// <summary>The record each slot holds.</summary>
    public PartyMember[] Records { get; } = new PartyMember[6];

    /// <summary>The members, each the slot it travels in, first to last.</summary>
    public IReadOnlyList<int> Order => _order;

    /// <summary>The slot of the member who leads, 0 when the party is empty.</summary>
    public int Steered { get; set; }

    /// <summary>
    /// Counts the order, not the non-null records. The two agree as long as only Add, Remove and
    /// Clear change them.
    /// </summary>
    public int Count => _order.Count;

    /// <summary>The guild's flags, the warship among them.</summary>
    public GuildFlags Guild { get; } = new();

    /// <summary>
    /// Any nonzero flag reads as true, and setting it stores 1 or 0.
    /// </summary>
    public bool HasWarship { get => Guild.Warship != 0; set => Guild.Warship = value ? 1 : 0; }

    /// <summary>The slot in a place.</summary>
    public int Member(int place) => _order[place];

    /// <summary>Moves a member within the party's order.</summary>
    public void Move(int from, int to) => PartyDrag.Reorder(_order, from, to);

    /// <summary>The name a slot's record carries.</summary>
    public string Name(int member) => Records[member]?.NameText ?? "";

    /// <summary>Whether a slot holds a record that is not petrified.</summary>
    public bool CanLead(int member) => Records[member] is { } record && record.Petrified == 0;

    /// <summary>Puts a record in the first free slot and returns that slot; the first member
    /// added leads.</summary>
    public int Add(PartyMember member)
    {
        // With all six slots full this is -1 and the next line throws, so callers keep Count below
        // Size.
        int slot = Array.FindIndex(Records, r => r is null);
        Records[slot] = member;
        _order.Add(slot);
        // Only the first member added takes the lead. Later adds leave Steered as it is.
        if (_order.Count == 1)
        {
            Steered = _order[0];
        }
        return slot;
    }

    /// <summary>Drops a slot from the party, the record with it.</summary>
    public void Remove(int slot)
    {
        Records[slot] = null;
        _order.Remove(slot);
        // The first remaining member leads even if the removed one did not. An empty party gets 0,
        // which is also slot 0.
        Steered = _order.Count > 0 ? _order[0] : 0;
    }

    /// <summary>Empties the party and its records.</summary>
    public void Clear()
    {
        Array.Clear(Records);
        _order.Clear();
        Steered = 0;
    }

    /// <summary>The slot after (next) or before one in the party's order, wrapping.</summary>
    public int Step(int slot, bool next)
    {
        int place = _order.IndexOf(slot);
        // A slot not in the order counts as place Count. Next then gives the second member and
        // previous gives the last.
        place = place < 0 ? _order.Count : place;
        // With order [2,0,5], Step(5,true) wraps to 2. An empty order divides by zero.
        return _order[next ? (place + 1) % _order.Count : (place - 1 + _order.Count) % _order.Count];
    }

    /// <summary>The party's records in its order.</summary>
    public IReadOnlyList<PartyMember> Members =>
        _order.Select(s => Records[s]).ToList();
}
