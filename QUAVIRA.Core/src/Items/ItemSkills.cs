/*
 * Identifies and repairs items when the member's Artifacts or Forge skill reaches a level worked
 * out from the kind's price. Each outcome is posted to the notice board and also passed to the
 * seams. Identifying one item marks every carried item of that kind as identified.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

public readonly record struct Teaching(int What, int Number, int Row, int School, bool Practised);

public sealed class ItemSkills
{
    private readonly IReadOnlyList<ItemKind> _kinds;
    private readonly IItemNoticeSeams _seams;

    private const int PackSlots = 56, FirstWorn = 60, Slots = 78;
    private const byte Identified = 4;

    public ItemSkills(IReadOnlyList<ItemKind> kinds, IItemNoticeSeams seams)
    {
        _kinds = kinds;
        _seams = seams;
        Board = new ItemNoticeBoard();
    }

    public ItemNoticeBoard Board { get; }

    private void Tell(ItemNotice notice)
    {
        Board.Post(notice);
        _seams.Notice(notice);
    }

    private static ReadOnlySpan<int> PriceLevels => [100, 250, 500, 1000, 2500, 5000, 10000,
        15000, 20000, 25000, 50000];

    /// <summary>
    /// The level is the first price step at or above the price, so 300 is level 3 and anything
    /// above 50000 is 12; free kinds are level 0.
    /// </summary>
    public int Level(int kind)
    {
        int price = _kinds[kind].Price;
        if (price <= 0) return 0;
        for (int i = 0; i < PriceLevels.Length; i++)
            if (price <= PriceLevels[i]) return i + 1;
        return PriceLevels.Length + 1;
    }

    public static void IdentifyAll(PartyMember member, int kind)
    {
        for (int i = 0; i < Slots; i++)
        {
            // Slots 56 to 59 are skipped, as in the other carried-slot walks.
            if (i >= PackSlots && i < FirstWorn) continue;
            if (member.Items[i].Id == kind) member.Items[i].Flags |= Identified;
        }
    }

    public void Identify(PartyMember member, int slot)
    {
        InventoryItem item = member.Items[slot];
        short kind = item.Id;
        if (kind == 0) return;
        // An item that is already known gives the plain notice and needs no skill check.
        if ((item.Flags & Identified) != 0) { Tell(ItemNotice.Plain); return; }
        if (member.SkillLevel(Skill.Artifacts) < Level(kind)) { Tell(ItemNotice.Failed); return; }
        item.Flags |= Identified;
        IdentifyAll(member, kind);
        Tell(ItemNotice.Plain);
    }

    public void Repair(PartyMember member, int slot)
    {
        InventoryItem item = member.Items[slot];
        short kind = item.Id;
        if (kind == 0) return;
        Dice durability = _kinds[kind].Durability;
        int whole = durability.Count * durability.Sides + durability.Bonus;
        // Kinds with no durability cannot be repaired, and no notice is given.
        if (whole <= 0) return;
        // An item already at full condition gives the plain notice and needs no skill check.
        if (whole - item.Condition <= 0) { Tell(ItemNotice.Plain); return; }
        if (member.SkillLevel(Skill.Forge) < Level(kind)) { Tell(ItemNotice.Failed); return; }
        item.Condition = (short)whole;
        Tell(ItemNotice.Plain);
    }
}
