using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// Selling from the pack to a shop: the pack items the shop takes, and the sale, which
/// puts the item on the town's wares unless it is the member's own make.
/// </summary>
public static class ShopSelling
{
    private const int Sold = 701;

    /// <summary>
    /// BareHand is slot 56, one past the pack, and is where the weapon hand falls back after a
    /// sale.
    /// </summary>
    private const int PackSlots = 56;
    private const int KindUnsellable = 1;
    private const int KindMarked = 2048;
    private const byte Worn = 1;
    private const byte OwnMake = 8;
    private const int WeaponHand = 0;
    private const int OffHand = 1;
    private const int Quiver = 4;
    private const int BareHand = PackSlots;
    private const int NoSlot = -1;

    public static void PackToList(PartyMember member, ShopList list, int[] slots, IReadOnlyList<ItemKind> kinds)
    {
        list.Clear();
        Array.Clear(slots);
        int count = 0;
        for (int slot = 0; slot < PackSlots; slot++)
        {
            InventoryItem item = member.Items[slot];
            if (item.Id == 0)
            {
                continue;
            }
            ItemKind kind = kinds[item.Id];
            // Pack items only. Worn items, categories 12 and 13, and kinds flagged unsellable or
            // marked are left out.
            if (kind.Category != 13 && count < 256 && kind.Category != 12 && (kind.Flags & KindUnsellable) == 0 && (kind.Flags & KindMarked) == 0 && (item.Flags & Worn) == 0)
            {
                (list.Ids[count], list.Counts[count], list.Identified[count], slots[count]) = (item.Id, 1, (short)slot, slot);
                count++;
            }
        }
    }

    /// <summary>
    /// Pays the member the sale price, takes the item out of the pack and the ready hands,
    /// and stocks it in the town's list unless it is the member's own make.
    /// </summary>
    public static bool Sell(
        ShopList list,
        int[] slots,
        int entry,
        ShopList town,
        PartyMember member,
        ShopPrices prices,
        IReadOnlyList<ItemKind> kinds,
        Inventory inventory,
        Action<int, int> itemButton)
    {
        int slot = slots[entry];
        short kind = list.Ids[entry];
        // A category 12 entry is dropped with nothing paid and the item left in the pack.
        if (kinds[kind].Category == 12)
        {
            list.Ids[entry] = 0;
            list.Counts[entry] = 0;
            return false;
        }
        // The price and the own-make flag are read before the slot is emptied.
        int gold = prices.Price(member, kind, slot, PriceFor.Sale);
        InventoryItem item = member.Items[slot];
        bool ownMake = (item.Flags & OwnMake) != 0;
        (item.Id, item.Flags) = (0, (byte)(item.Flags & ~Worn));
        // Every ready reference to the sold slot is cleared so none points at an empty slot. The
        // weapon hand goes to BareHand and the others to -1.
        if (member.Ready[WeaponHand] == slot)
        {
            member.Ready[WeaponHand] = BareHand;
        }
        if (member.Ready[OffHand] == slot)
        {
            member.Ready[OffHand] = NoSlot;
        }
        if (member.Ready[Quiver] == slot)
        {
            member.Ready[Quiver] = NoSlot;
        }
        inventory.GiveGold(member, -1, gold);
        if (!ownMake)
        {
            Stock(town, kind);
        }
        itemButton(Sold, kind);
        return true;
    }

    /// <summary>
    /// An existing entry of the kind takes another item; otherwise the first empty entry
    /// takes it.
    /// </summary>
    public static void Stock(ShopList list, short kind)
    {
        for (int entry = 0; entry < 256; entry++)
        {
            // Entries are checked in order, so an empty entry before an existing one of the same
            // kind takes the item as a new entry. With all 256 entries holding other kinds, the
            // item is not stocked.
            if (list.Ids[entry] == kind)
            {
                list.Counts[entry]++;
                return;
            }
            if (list.Ids[entry] == 0)
            {
                (list.Ids[entry], list.Counts[entry], list.Identified[entry]) = (kind, 1, -1);
                return;
            }
        }
    }
}
