/*
 * Walks a member's carried slots, pack cells 0 to 55 and then worn slots 60 to 77, to count or
 * remove items of one kind. Kinds flagged Counted go by their charges, and any other kind goes by
 * items, one per slot. Take draws units from slots in that walk order and recomputes the member's
 * load after each change through the supplied load function. Gold in slot 0 is never removed; only
 * its charges are zeroed.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

/// <summary>
/// Counting and taking away the items of one kind that a member carries;
/// counted kinds go by their charges, others by the item.
/// </summary>
public static class ItemQuantities
{
    // the pack's cells and the worn slots; 56 to 59 are skipped
    private const int PackSlots = 56, FirstWorn = 60, Slots = 78;
    private const int Counted = 16;
    private const int GoldCategory = 12;
    private const int GoldSlot = 0;

    public static int Count(PartyMember member, IReadOnlyList<ItemKind> kinds, int kind)
    {
        bool counted = (kinds[kind].Flags & Counted) != 0;
        int total = 0;
        foreach (int slot in Carried())
        {
            if (member.Items[slot].Id != kind) continue;
            total += counted ? member.Items[slot].Charges : 1;
        }
        return total;
    }

    public static void Take(
        PartyMember member,
        IReadOnlyList<ItemKind> kinds,
        int kind,
        int units,
        Func<PartyMember, int> load)
    {
        ItemKind thing = kinds[kind];
        bool counted = (thing.Flags & Counted) != 0;
        foreach (int slot in Carried())
        {
            InventoryItem item = member.Items[slot];
            if (item.Id != kind) continue;
            bool gold = slot == GoldSlot
                && thing.Category == GoldCategory;
            if (!counted)
            {
                // An uncounted kind loses a whole item for each unit.
                item.Id = 0;
                member.Carried = (short)load(member);
                if (--units < 1) return;
                continue;
            }
            // Charges are drawn in order: 7 units from slots holding 5 and 4 empties the first,
            // leaving 2 to take from the second, which keeps 2.
            int charges = item.Charges;
            if (charges >= units)
            {
                item.Charges = charges - units;
                if (item.Charges <= 0) Empty(item, gold);
                member.Carried = (short)load(member);
                return;
            }
            Empty(item, gold);
            units -= charges;
            member.Carried = (short)load(member);
        }
    }

    private static void Empty(InventoryItem item, bool goldKept)
    {
        if (goldKept) item.Charges = 0; else item.Id = 0;
    }

    private static IEnumerable<int> Carried()
    {
        // Slots 56 to 59 lie between the two ranges and are never visited.
        return Enumerable.Range(0, PackSlots).Concat(Enumerable.Range(FirstWorn, Slots - FirstWorn));
    }
}
