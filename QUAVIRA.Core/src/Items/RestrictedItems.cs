/*
 * Takes away the items in a member's carried slots that the member may not use, and returns one
 * formatted message per item taken. Each item moves to a free inventory slot if there is one.
 * Otherwise it is valued by Worth and that sum goes to the member as gold. After each removal the
 * worn and readied state and the carried load are derived again.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Items;

public sealed class RestrictedItems(Inventory inventory, Equipment equipment,
    IReadOnlyList<short> bodyPartShares, (string Sold, string Packed) lines)
{
    public const int SoldLine = 7004;
    public const int PackedLine = 7005;
    public const int LineMs = 2000;
    private const byte Worn = 3;
    private const int PricedByValue = 16;
    private const int Note = 12;
    private const int FirstCarriedSlot = 60, CarriedSlotsEnd = 78;

    public IReadOnlyList<string> RemoveAll(PartyMember member)
    {
        var msgs = new List<string>();
        // Scans slots 60 through 77; 78 is the exclusive end.
        for (int s = FirstCarriedSlot; s < CarriedSlotsEnd; ++s)
        {
            short id = member.Items[s].Id;
            if (id != 0 && !equipment.MayUse(member, id))
                msgs.Add(Remove(member, s));
        }
        return msgs;
    }

    private string Remove(PartyMember member, int slot)
    {
        var item = member.Items[slot];
        string name = ItemNames.InShop(member, slot, inventory.Maker.Kinds);
        int free = inventory.FreeSlot(member, item.Id);
        // Worth must be read before the slot is voided, because it reads the item's Id and
        // Condition from that slot.
        int worth = free == -1 ? Worth(member, slot) : 0;

        if (free != -1)
        {
            // The copy must come before the source Id is zeroed below.
            member.Items[free].CopyFrom(item);
            member.Items[free].Flags &= unchecked((byte)~Worn);
        }
        // Void the slot, then re-derive worn/readied/weapons-held.
        item.Id = 0;
        // The slot must already be empty here, so Wear and Load no longer count the removed item.
        equipment.Wear(member);
        member.Carried = (short)inventory.Load(member);

        // A worth of 0 (item moved, or valued at nothing) gives the packed line and pays no gold.
        if (worth == 0)
            return CFormat.Sprintf(lines.Packed, member.NameText, name);
        inventory.GiveGold(member, -1, worth);
        return CFormat.Sprintf(lines.Sold, member.NameText, worth, name);
    }

    // The sale worth: the price (per charge where so priced) plus the enchantments, scaled by condition.
    public int Worth(PartyMember member, int slot)
    {
        var item = member.Items[slot];
        var kinds = inventory.Maker.Kinds;
        if (item.Id == 0 || kinds[item.Id].Category == Note)
            return 0;
        var kind = kinds[item.Id];
        // With flag 16 the price is charged per charge, so a price of 10 with 4 charges is worth
        // 40.
        int worth = (kind.Flags & PricedByValue) != 0 ? kind.Price * item.Charges : kind.Price;
        worth += ItemEnchants.Value(member, kind, slot, bodyPartShares);
        // The full condition is the durability dice's maximum, so 2d4+2 gives 2*4+2 = 10.
        int full = kind.Durability.Count * kind.Durability.Sides + kind.Durability.Bonus;
        if (full <= 0) return worth;
        // Condition 5 of full 10 on a worth of 40 gives 5*40/10 = 20.
        return item.Condition * worth / full;
    }
}
