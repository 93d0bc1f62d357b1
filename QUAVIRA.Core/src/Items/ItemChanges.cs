using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

/// <summary>
/// Rewrites a carried item to a new kind, refreshes the member's item
/// ready cursor when the changed slot is that cursor, and marks the
/// spell panel stale.
/// </summary>
public sealed class ItemChanges
{
    private const int ItemReady = 17;
    private readonly IReadOnlyList<ItemKind> kinds;
    private readonly IReadOnlyList<SpellPlace> spells;
    private readonly CreatureTable table;
    private readonly Party party;
    private readonly ItemMaker maker;
    private readonly SpellRules spellRules;
    private readonly KillBook book;
    private readonly IItemChangeSeams seams;

    public ItemChanges(IReadOnlyList<ItemKind> kinds, IReadOnlyList<SpellPlace> spells,
        CreatureTable table, Party party, ItemMaker maker,
        SpellRules spellRules, KillBook book, IItemChangeSeams seams)
    {
        this.kinds = kinds;
        this.spells = spells;
        this.table = table;
        this.party = party;
        this.maker = maker;
        this.spellRules = spellRules;
        this.book = book;
        this.seams = seams;
    }

    /// <summary>
    /// Changes one carried slot: <c>slot -1</c> touches nothing; a slot
    /// not holding the old kind does not change.  On a hit the record is
    /// rebuilt to <paramref name="newKind"/> at whole make and re-charged;
    /// only the local player's record re-points ready and the panel latch,
    /// and only when the slot is that member's ready item.
    /// </summary>
    public void Change(int member, int slot, int kind, int newKind, int charges)
    {
        if (slot == Inventory.None)
        {
            return;
        }

        PartyMember record = party[member];
        InventoryItem item = record.Items[slot];
        // A slot whose kind no longer matches the request is left as is.
        if (item.Id != kind)
        {
            return;
        }

        // Whole make rewrites the record, so charges are set after it.
        maker.Make(item, newKind, MakeMode.Whole);
        item.Charges = charges;
        // Only the local player's member whose ready item is this slot is re-pointed.
        if (record.Player != seams.LocalPlayer
            || seams.ReadyMode(member) != ItemReady || slot != seams.ReadyData(member))
        {
            return;
        }

        // A spell-less item re-points only when its new kind has a use; a spell item only when its
        // spell has a place.
        if (item.Spell <= 0)
        {
            if (kinds[item.Id].UseKind != 0)
            {
                table[member].CurrentItem = slot;
                seams.SetReadyMode(member, ItemReady, slot, 0);
                book.PanelStale[member] = true;
            }
        }
        else
        {
            int place = spellRules.ItemSpell(item.Spell);
            if (place != Inventory.None)
            {
                table[member].CurrentItem = slot;
                // The spell place decides whether the ready item needs a target.
                seams.SetReadyMode(member, ItemReady, slot, spells[place].NeedsTarget);
                book.PanelStale[member] = true;
            }
        }

        // The action cursor follows only the active member.
        if (member == seams.ActiveMember)
        {
            seams.ActionCursor(member);
        }
    }
}
