using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The service shop lists, which sell nothing, and the services behind them: the worn
/// items then the pack are scanned in order, worn ones only for Remove Curse, and the
/// results are shown back to the member.
/// </summary>
public static class ShopServices
{
    /// <summary>
    /// Worn slots are 60 to 77 and the pack is 0 to 55, so slots 56 to 59 are never scanned.
    /// </summary>
    private const int FirstWorn = 60;
    private const int PackSlots = 56;
    private const int NoGold = 900;
    private const int NothingToRepair = 904;
    private const int Known = 905;
    private const int Repaired = 702;
    private const int Identified = 703;
    /// <summary>
    /// The button that tells Remove Curse is done.
    /// </summary>
    private const int Uncursed = 5;

    /// <summary>
    /// Remove Curse's price kind.
    /// </summary>
    private const int UncursePrice = 6;

    /// <summary>
    /// The scan order: worn 60 to 77, then the pack 0 to 55.
    /// </summary>
    private static IEnumerable<int> Scan()
    {
        return Enumerable.Range(FirstWorn, 18).Concat(Enumerable.Range(0, PackSlots));
    }

    /// <summary>
    /// An item kind's full durability from its dice.
    /// </summary>
    private static int Most(Dice dice)
    {
        // Two six-sided dice plus 3 give 15. All-zero dice give 0, which Repair turns down as
        // nothing to repair.
        return dice.Count * dice.Sides + dice.Bonus;
    }

    private static int List(
        PartyMember member,
        ShopList list,
        int[] slots,
        IEnumerable<int> scan,
        Func<InventoryItem, bool> takes)
    {
        list.Clear();
        Array.Clear(slots);
        int count = 0;
        foreach (int slot in scan)
        {
            InventoryItem item = member.Items[slot];
            // At most 256 entries. Each shows a count of 1, and Identified and slots both keep the
            // member's slot for that entry.
            if (item.Id != 0 && count < 256 && takes(item))
            {
                (list.Ids[count], list.Counts[count], list.Identified[count], slots[count]) = (item.Id, 1, (short)slot, slot);
                count++;
            }
        }
        return count;
    }

    public static int RepairList(PartyMember member, ShopList list, int[] slots, IReadOnlyList<ItemKind> kinds)
    {
        return List(member, list, slots, Scan(),
            item =>
            {
                ItemKind kind = kinds[item.Id];
                // Only damaged items, leaving out categories 12 and 13 and kinds with flag 16.
                return kind.Category != 13 && kind.Category != 12 && (kind.Flags & 16) == 0 && item.Condition < Most(kind.Durability);
            });
    }

    public static int IdentifyList(PartyMember member, ShopList list, int[] slots, IReadOnlyList<ItemKind> kinds)
    {
        // Only items without item flag 4, the flag Identify sets.
        return List(member, list, slots, Scan(), item => kinds[item.Id].Category != 13 && kinds[item.Id].Category != 12 && (item.Flags & 4) == 0);
    }

    public static int EnchantList(PartyMember member, ShopList list, int[] slots, IReadOnlyList<ItemKind> kinds, Enchanting enchanting, int mode)
    {
        // Only items already identified can be enchanted.
        return List(member, list, slots, Scan(), item => (item.Flags & 4) != 0 && kinds[item.Id].Category != 13 && enchanting.KindTaken(item.Id, mode));
    }

    public static int UncurseList(PartyMember member, ShopList list, int[] slots)
    {
        // Only worn items with item flag 2, the flag Uncurse clears.
        return List(member, list, slots, Enumerable.Range(FirstWorn, 18), item => (item.Flags & 2) != 0);
    }

    public static bool Repair(
        ShopList list,
        int[] slots,
        int entry,
        PartyMember member,
        ShopPrices prices,
        IReadOnlyList<ItemKind> kinds,
        Inventory inventory,
        Action<int> button,
        Action<int, int> itemButton)
    {
        // The entry must come from a list built for this same member, as slots maps it back to the
        // member's slot.
        int slot = slots[entry];
        short kind = list.Ids[entry];
        int cost = prices.Price(member, kind, slot, PriceFor.Repair);
        // Gold is checked first, so a member short of gold hears so even when the item needs no
        // repair.
        if (cost > member.Gold)
        {
            button(NoGold);
            return false;
        }
        int most = Most(kinds[kind].Durability);
        InventoryItem item = member.Items[slot];
        if (most == 0 || most <= item.Condition)
        {
            button(NothingToRepair);
            return false;
        }
        inventory.TakeGold(member, -1, cost);
        // A repair always restores full durability, never part of it.
        item.Condition = (short)most;
        itemButton(Repaired, kind);
        return true;
    }

    /// <summary>
    /// Identifying an item already known only says so.
    /// </summary>
    public static bool Identify(
        ShopList list,
        int[] slots,
        int entry,
        PartyMember member,
        ShopPrices prices,
        Inventory inventory,
        Action<int> button,
        Action<int, int> itemButton)
    {
        int slot = slots[entry];
        short kind = list.Ids[entry];
        int cost = prices.Price(member, kind, slot, PriceFor.Identify);
        if (cost > member.Gold)
        {
            button(NoGold);
            return false;
        }
        InventoryItem item = member.Items[slot];
        // As with repairs, the gold check comes before the already-known check.
        if ((item.Flags & 4) != 0)
        {
            button(Known);
            return false;
        }
        inventory.TakeGold(member, -1, cost);
        item.Flags |= 4;
        ItemSkills.IdentifyAll(member, kind);
        itemButton(Identified, kind);
        return true;
    }

    /// <summary>
    /// Remove Curse strips the curse and, when the pack has room for it, moves the item
    /// from the worn slot into the pack; then the load and the worn items are updated.
    /// </summary>
    public static bool Uncurse(
        PartyMember member,
        int slot,
        ShopPrices prices,
        Inventory inventory,
        Equipment equipment,
        Action<int> button)
    {
        InventoryItem item = member.Items[slot];
        short kind = item.Id;
        // An empty slot does nothing: no charge and no message.
        if (kind == 0)
        {
            return false;
        }
        int cost = prices.Price(member, kind, slot, (PriceFor)UncursePrice);
        if (cost > member.Gold)
        {
            button(NoGold);
            return false;
        }
        inventory.TakeGold(member, -1, cost);
        // the curse lifts either way, as it is stripped before asking for a slot
        item.Flags &= 0xFD;
        InventoryItem whole = new();
        whole.CopyFrom(item);
        // When the pack has no room, the item stays worn but uncursed.
        if (inventory.Give(member, -1, kind, ItemSource.Handed, whole, out int _) != -1)
        {
            item.Id = 0;
        }
        // The load and the worn items are recomputed whether or not the item moved.
        member.Carried = (short)inventory.Load(member);
        equipment.Wear(member);
        button(Uncursed);
        return true;
    }
}
