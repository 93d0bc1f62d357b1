using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

/// <summary>
/// The pack grid, and the moves for bringing an item into a member's
/// pack and taking it out again.
/// </summary>
public sealed class Inventory
{
    /// <summary>
    /// Several removal paths leave slot 0 holding this id with zero charges instead of clearing it.
    /// </summary>
    public const short GoldKind = 50;
    public const int None = -1;
    /// <summary>
    /// The most charges Merge lets one slot hold; the excess spills into further slots or into the
    /// world.
    /// </summary>
    public const int StackLimit = 10000000;

    // The pack is 56 slots; 60-77, the eighteen worn slots, come after it.
    private const int PackSlots = 56;

    // The worn slots: 60-77.
    private const int FirstWorn = 60;
    /// <summary>
    /// Slots 56-59 lie in neither walked range; Give puts category-13 items in slot 56, and the
    /// ready cursors treat 56 like None.
    /// </summary>
    private const int Slots = 78;

    // Weapon kind 5 of an armor item is the arms part.
    private const int ArmsPart = 5;

    // The places a worn item's world object is detached from.
    private const int RobePlace = 8;
    private const int ShieldPlace = 12;
    private const int ThrustPlace = 13;
    private const int WeaponPlace = 14;
    private ItemMaker maker;
    private readonly Equipment equipment;
    private readonly IReadOnlyList<IconSize> icons;
    private readonly IReadOnlyList<PartyMember> party;
    private readonly WeaponChoice weapons;
    private readonly GameRandom random;
    private readonly IInventorySeams seams;

    public Inventory(ItemMaker maker, Equipment equipment,
        IReadOnlyList<IconSize> icons, IReadOnlyList<PartyMember> party,
        WeaponChoice weapons, GameRandom random, IInventorySeams seams)
    {
        this.maker = maker;
        this.equipment = equipment;
        this.icons = icons;
        this.party = party;
        this.weapons = weapons;
        this.random = random;
        this.seams = seams;
        Grid = new PackGrid();
    }

    public PackGrid Grid { get; }

    /// <summary>The item catalogue.</summary>
    public ItemMaker Maker => maker;

    private ItemKind Kind(int id) => maker.Kinds[id];

    private IconSize Icon(int id) => icons[(int)Kind(id).Icon];

    /// <summary>
    /// Every pack item drawn onto the grid at its slot.
    /// </summary>
    public void BuildGrid(PartyMember member)
    {
        // Cleared first so squares from an earlier member's pack do not block fits.
        Grid.Clear();
        for (int s = 0; s < PackSlots; s++)
        {
            short id = member.Items[s].Id;
            if (id != 0)
            {
                Grid.Fill(s, Icon(id).Width, Icon(id).Height);
            }
        }
    }

    /// <summary>The first free square the item fits, <c>-1</c> when
    /// there is none.</summary>
    public int FreeSlot(PartyMember member, int kind)
    {
        // Rebuilt on every call, so slots filled by earlier Make calls in a loop are seen.
        BuildGrid(member);
        IconSize icon = Icon(kind);
        for (int s = 0; s < PackSlots; s++)
        {
            // A slot needs an empty record as well as grid room for the icon's width and height.
            if (member.Items[s].Id == 0 && Grid.Fits(s, icon.Width, icon.Height))
            {
                return s;
            }
        }

        return None;
    }

    /// <summary>The first carried slot holding the kind, pack first,
    /// then the worn slots.</summary>
    public static int Find(PartyMember member, int kind)
    {
        foreach (int s in Carried())
        {
            if (member.Items[s].Id == kind)
            {
                return s;
            }
        }

        return None;
    }

    public static int FindWorn(PartyMember member, int kind)
    {
        for (int s = FirstWorn; s < Slots; s++)
        {
            // Bit 0 of an item's flags marks it as worn; Remove and Give clear it.
            if (member.Items[s].Id == kind && (member.Items[s].Flags & 1) != 0)
            {
                return s;
            }
        }

        return None;
    }

    /// <summary>
    /// Pack 0-55, then worn 60-77; 56-59 are skipped.
    /// </summary>
    private static IEnumerable<int> Carried() =>
        Enumerable.Concat(Enumerable.Range(0, PackSlots),
                          Enumerable.Range(FirstWorn, Slots - FirstWorn));

    /// <summary><c>-1</c> when any carried item's kind holds flag 1,
    /// else <c>0</c>.</summary>
    public int MayLeave(PartyMember member)
    {
        foreach (int s in Carried())
        {
            short id = member.Items[s].Id;
            if (id != 0 && (Kind(id).Flags & 1) != 0)
            {
                return None;
            }
        }

        return 0;
    }

    /// <summary><c>1</c> when no worn slot holds an item; otherwise the
    /// bare-body counter is reset and <c>0</c> returned.</summary>
    public static int WearsNothing(PartyMember member)
    {
        for (int s = FirstWorn; s < Slots; s++)
        {
            if (member.Items[s].Id != 0)
            {
                // The counter restarts whenever a worn item is found.
                member.BareCounter = 0;
                return 0;
            }
        }

        return 1;
    }

    /// <summary>Carried weight, walking the pack and the worn slots;
    /// gold weighs nothing, a stackable item counts once per charge.</summary>
    public int Load(PartyMember member)
    {
        int weight = 0;
        foreach (int s in Carried())
        {
            InventoryItem item = member.Items[s];
            if (item.Id == 0)
            {
                continue;
            }

            ItemKind kind = Kind(item.Id);
            // Category 12 is the one Give routes to gold, so gold adds no weight.
            if (kind.Category == ShieldPlace)
            {
                continue;
            }

            // Example: weight 2 with 30 charges adds 60 for a stackable kind, else 2.
            weight += (kind.Flags & ItemFlagValues.UseInWorldForQuantity) != 0
                ? kind.Weight * item.Charges
                : kind.Weight;
        }

        return weight;
    }

    /// <summary>
    /// Stores the carried weight on the member's record.
    /// </summary>
    private void Reweigh(PartyMember member)
    {
        member.Carried = (short)Load(member);
    }

    /// <summary>The gold held in the pack.</summary>
    public static int GoldIn(PartyMember member)
    {
        int gold = 0;
        for (int s = 0; s < PackSlots; s++)
        {
            if (member.Items[s].Id == GoldKind)
            {
                gold += member.Items[s].Charges;
            }
        }

        return gold;
    }

    /// <summary>
    /// Makes a fresh item of the kind in a free slot unless one is
    /// already carried, without saying a word about it.
    /// </summary>
    public int GiveNew(PartyMember member, int kind)
    {
        // None comes back both when the kind is already carried and when no slot is free.
        if (Find(member, kind) != None)
        {
            return None;
        }

        int slot = FreeSlot(member, kind);
        if (slot != None)
        {
            maker.Make(member.Items[slot], kind, MakeMode.Whole);
        }

        return slot;
    }

    /// <summary>
    /// Makes fresh items of the kind until the member is carrying
    /// <paramref name="count"/>, or the pack has no room.
    /// </summary>
    public void GiveUpTo(PartyMember member, int kind, int count)
    {
        // Worn copies count toward the target as well as pack copies.
        int have = Enumerable.Count(Carried(), s => member.Items[s].Id == kind);
        for (int n = have; n < count; n++)
        {
            int slot = FreeSlot(member, kind);
            if (slot == None)
            {
                return;
            }

            maker.Make(member.Items[slot], kind, MakeMode.Whole);
        }
    }

    /// <summary>
    /// Tops a stack up to the limit and leaves the remainder.
    /// <paramref name="amount"/> is the caller's remainder-in-hand.
    /// </summary>
    public int Merge(PartyMember member, int memberNumber,
                     int slot, ref int amount)
    {
        InventoryItem item = member.Items[slot];
        // A full stack takes nothing and the whole amount stays in hand.
        if (item.Charges >= StackLimit)
        {
            return amount;
        }

        // Example: 9,999,990 charges plus 25 caps at 10,000,000 and leaves 15 in hand.
        int room = item.Charges + amount;
        if (room > StackLimit)
        {
            amount = room - StackLimit;
            item.Charges = StackLimit;
        }
        else
        {
            item.Charges = room;
            amount = 0;
        }

        // None means no world member, and the stack changes silently.
        if (memberNumber != None)
        {
            seams.TellItem(memberNumber, slot);
        }

        return amount;
    }

    /// <summary>
    /// Brings an item into the member's pack: gold goes to the gold
    /// stacks, a stackable kind tops up matching stacks first, and what
    /// finds no room is dropped into the world.  Returns the slot, or
    /// <c>None</c>.
    /// </summary>
    public int Give(PartyMember member, int memberNumber, int kind,
                    ItemSource source, InventoryItem? handed,
                    out int gold)
    {
        gold = 0;
        // The source doubles as the make mode; a handed item supplies the charges brought in.
        int amount = maker.Charges(kind, (MakeMode)source, handed);

        ItemKind k = Kind(kind);
        // Category 12 marks gold.
        if (k.Category == ShieldPlace)
        {
            return GiveGold(member, memberNumber, kind, source, amount, out gold);
        }

        // Only stackable kinds top up existing stacks; others always take a new slot.
        if ((k.Flags & ItemFlagValues.UseInWorldForQuantity) != 0)
        {
            // The worn stacks first, then the pack.
            foreach (int s in Enumerable.Concat(
                Enumerable.Range(FirstWorn, Slots - FirstWorn),
                Enumerable.Range(0, PackSlots)))
            {
                // A made-matters stack joins only a made-matters item of the same make; a plain
                // stack joins a plain or absent handed item.
                if (member.Items[s].Id == kind && Stacks(member.Items[s], handed))
                {
                    amount = Merge(member, memberNumber, s, ref amount);
                    // Reweighed after each merge so an early return leaves the weight current.
                    Reweigh(member);
                    if (amount == 0)
                    {
                        return s;
                    }
                }
            }
        }

        int slot;
        do
        {
            // Category 13 always lands in slot 56, outside the pack grid.
            slot = k.Category == ThrustPlace ? PackSlots : FreeSlot(member, kind);
            // None is returned even when earlier passes of this loop already stored part of the
            // amount.
            if (slot == None)
            {
                if (source == ItemSource.Handed)
                {
                    // The handed item leaves with the charges that did
                    // not fit.
                    handed!.Charges = amount;
                    if (memberNumber != None)
                    {
                        seams.DropInWorld(kind, memberNumber, false, handed);
                    }
                }
                else
                {
                    InventoryItem spare = new InventoryItem();
                    maker.Make(spare, kind, (MakeMode)source);
                    spare.Charges = amount;
                    if (memberNumber != None)
                    {
                        seams.DropInWorld(kind, memberNumber, false, spare);
                    }
                }

                return None;
            }

            InventoryItem dest = member.Items[slot];
            if (source == ItemSource.Handed)
            {
                // Clears the worn bit and bit 1, so a handed item never arrives worn.
                handed!.Flags &= unchecked((byte)~3);
                handed.Charges = amount;
                // The handed remainder goes into one slot whole, without passing through Merge.
                dest.CopyFrom(handed);
                Reweigh(member);
                if (memberNumber != None)
                {
                    seams.TellItem(memberNumber, slot);
                }

                return slot;
            }

            // A fresh item starts at zero so Merge can fill it; a remainder loops to another slot.
            // Example: 25,000,000 fills 10,000,000, 10,000,000 and 5,000,000.
            maker.Make(dest, kind, (MakeMode)source);
            dest.Charges = 0;
            amount = Merge(member, memberNumber, slot, ref amount);
            Reweigh(member);
        }
        while (amount > 0);

        return slot;
    }

    private static bool Stacks(InventoryItem stack, InventoryItem? handed)
    {
        // A null handed item counts as plain.
        bool wantsMake = handed != null
            && (handed.Flags & ItemFlagValues.MakeMatters) != 0;

        return (stack.Flags & ItemFlagValues.MakeMatters) != 0
            ? wantsMake && stack.SameMake(handed!)
            : !wantsMake;
    }

    /// <summary>The gold branch of <see cref="Give"/>.</summary>
    private int GiveGold(PartyMember member, int memberNumber,
                         int kind, ItemSource source, int amount,
                         out int gold)
    {
        // Only found gold gets the bonus; 100 gold adds random.Next(25).
        if (source == ItemSource.Found
            && member.HasTrait(Trait.GoldDigger))
        {
            amount += random.Next(amount / 4);
        }

        // The full amount is reported unless the pack runs out of room.
        gold = amount;

        // Every pack gold stack is topped before a new one is made; worn slots are not searched.
        for (int s = 0; s < PackSlots; s++)
        {
            if (member.Items[s].Id != GoldKind)
            {
                continue;
            }

            amount = Merge(member, memberNumber, s, ref amount);
            if (amount == 0)
            {
                // Member.Gold grows only on exit, by the amount actually stored.
                member.Gold += gold;
                return s;
            }
        }

        int slot;
        do
        {
            slot = FreeSlot(member, GoldKind);
            if (slot == None)
            {
                // Example: 500 gold with 120 left over stores and reports 380; the 120 is dropped
                // as a new gold item.
                gold = gold - amount;
                member.Gold += gold;
                InventoryItem hand = new InventoryItem();
                maker.Make(hand, GoldKind, MakeMode.Whole);
                hand.Charges = amount;
                if (memberNumber != None)
                {
                    seams.DropInWorld(kind, memberNumber, true, hand);
                }

                return None;
            }

            maker.Make(member.Items[slot], GoldKind, MakeMode.Whole);
            member.Items[slot].Charges = 0;
            amount = Merge(member, memberNumber, slot, ref amount);
        }
        while (amount > 0);

        member.Gold += gold;
        return slot;
    }

    /// <summary>
    /// A stack of something is one icon, so the rest of the pack is
    /// raked for stackable copies of the item at
    /// <paramref name="slot"/>, whose charges join it.
    /// </summary>
    public void GroupStacks(PartyMember member, int slot)
    {
        InventoryItem item = member.Items[slot];
        short kind = item.Id;
        // Empty slots and non-stackable kinds are left alone.
        if (kind == 0 || (Kind(kind).Flags & ItemFlagValues.UseInWorldForQuantity) == 0)
        {
            return;
        }

        for (int s = 1; s < PackSlots; s++)
        {
            InventoryItem other = member.Items[s];
            bool otherMake = (other.Flags & ItemFlagValues.MakeMatters) != 0;
            bool sameKind = (item.Flags & ItemFlagValues.MakeMatters) != 0
                ? otherMake && item.SameMake(other)
                : !otherMake;
            if (s != slot && other.Id == kind && sameKind)
            {
                // The merged stack keeps the untouched mark if any joined copy had it.
                if ((other.Flags & ItemFlagValues.UnTouched) != 0)
                {
                    item.Flags |= ItemFlagValues.UnTouched;
                }

                item.Charges += other.Charges;
                // Only the id is cleared; the emptied record keeps its other fields.
                other.Id = 0;
            }
        }
    }

    /// <summary>
    /// Takes the first carried item of the kind.  With no
    /// <paramref name="memberNumber"/> the slot is simply emptied,
    /// without the world's seams.
    /// </summary>
    public int Take(PartyMember member, int memberNumber, int kind)
    {
        int slot = Find(member, kind);
        if (slot == None)
        {
            return None;
        }

        // Without a member number the slot is cleared directly; ready cursors, Member.Gold and
        // world objects are not updated.
        if (memberNumber != None)
        {
            Remove(memberNumber, slot);
        }
        else if (slot == 0 && Kind(member.Items[slot].Id).Category == ShieldPlace)
        {
            // Gold in slot 0 keeps its record and is only emptied.
            member.Items[slot].Charges = 0;
        }
        else
        {
            member.Items[slot].Id = 0;
        }

        Reweigh(member);
        return slot;
    }

    /// <summary>
    /// Removes the item at a member's slot, lets go of any ready cursor
    /// pointing at it, and undresses the member when it was worn.
    /// </summary>
    public void Remove(int memberNumber, int slot)
    {
        PartyMember member = party[memberNumber];
        InventoryItem item = member.Items[slot];
        short kind = item.Id;
        ItemKind removed = Kind(kind);
        // Category 13 items are never removed here; the slot is left untouched.
        if (removed.Category == ThrustPlace)
        {
            return;
        }

        // Gold at slot 0 is emptied in place and the purse recounted; ready cursors and worn state
        // stay as they are.
        if (removed.Category == ShieldPlace && slot == 0)
        {
            item.Charges = 0;
            member.Gold = GoldIn(member);
            Reweigh(member);
            return;
        }

        bool worn = false;
        if (kind != 0)
        {
            worn = (item.Flags & 1) != 0;
            // A worn category-4 item takes the shield rating with it.
            if (worn && removed.Category == 4)
            {
                member.ShieldRating = 0;
            }
        }

        item.Id = 0;
        // Clears the worn bit so the next item stored in this slot does not arrive worn.
        item.Flags &= unchecked((byte)~1);
        // Recounted from the pack because the removed item may have been gold.
        member.Gold = GoldIn(member);
        Reweigh(member);

        // Runs after the slot is cleared, so the thrown-weapon search cannot pick the removed
        // item.
        int poll = LetGo(member, memberNumber, slot, removed);

        Equipment.SecondFist(member);

        // World-object work happens only for a worn item while the local player is in the world.
        if (!seams.LocalPlayerInWorld() || !worn)
        {
            return;
        }

        if (seams.KeepsSheet(memberNumber))
        {
            equipment.Wear(member);
            seams.CopyArmorToCreature(memberNumber,
                member.ArmorClass, member.ShieldRating);
        }

        int place = ObjectPlace(memberNumber, removed);
        if (place != None)
        {
            seams.DetachItemObject(memberNumber, place);
        }

        // A non-zero poll is the kind whose weapon object now shows in hand.
        if (poll != 0)
        {
            seams.ResetWeaponObject(memberNumber, poll);
        }
    }

    /// <summary>
    /// Whatever the ready cursor resolves to, once the item has
    /// been moved — and the kind whose weapon object should be reset,
    /// <c>0</c> for none.
    /// </summary>
    private int LetGo(PartyMember member, int memberNumber,
                      int slot, ItemKind removed)
    {
        short[] ready = member.Ready;
        int poll = 0;

        // Only the current cursor has fallbacks; the others just let go.
        if (ready[Cursor.Current] == slot)
        {
            // A thrown weapon is replaced by the next thrown weapon carried, when there is one.
            int pouch = removed.Category == 1 && removed.WeaponKind == 1
                ? NextThrownSlot(member)
                : None;

            if (pouch != None)
            {
                ready[Cursor.Current] = (short)pouch;
                poll = Shown(member.Items[ready[Cursor.Current]].Id);
            }
            else if (ready[Cursor.PrimaryWeapon] == None
                     || ready[Cursor.PrimaryWeapon] == PackSlots
                     || member.Items[ready[Cursor.PrimaryWeapon]].Id == 0)
            {
                // With no usable primary weapon the current cursor drops to slot 56, which the
                // primary check treats like None.
                ready[Cursor.Current] = PackSlots;
                ready[Cursor.PrimaryWeapon] = None;
            }
            else
            {
                // The primary weapon moves into the current cursor and the primary cursor is
                // freed.
                poll = Shown(member.Items[ready[Cursor.PrimaryWeapon]].Id);
                ready[Cursor.Current] = ready[Cursor.PrimaryWeapon];
                ready[Cursor.PrimaryWeapon] = None;
            }
        }

        if (ready[Cursor.BowQuiver] == slot)
        {
            ready[Cursor.BowQuiver] = None;
        }

        if (ready[Cursor.PrimaryWeapon] == slot)
        {
            ready[Cursor.PrimaryWeapon] = None;
        }

        if (ready[Cursor.Spell] == slot)
        {
            ready[Cursor.Spell] = None;
        }

        return poll;
    }

    /// <summary>
    /// Kinds without UsingAnimation have no weapon object to reset, so they give 0.
    /// </summary>
    private int Shown(int id) =>
        id == 0 || (Kind(id).Flags & ItemFlagValues.UsingAnimation) == 0 ? 0 : id;

    /// <summary>The place an item's world object is detached from.</summary>
    private int ObjectPlace(int memberNumber, ItemKind k)
    {
        bool onBody = (k.Flags & ItemFlagValues.UsingAnimation) != 0;

        switch (k.Category)
        {
            case 3: // ArmorType
                // The arms part detaches from the robe place; other armor redresses the member and
                // detaches nothing.
                if (k.WeaponKind == ArmsPart)
                {
                    return onBody ? RobePlace : None;
                }

                seams.Redress(memberNumber);
                return None;

            case 1: // WeaponType
                if (!onBody)
                {
                    return None;
                }

                // Weapons with ThrustingPosition hang at the thrust place, others at the weapon
                // place.
                return (k.Flags & ItemFlagValues.ThrustingPosition) == 0
                    ? WeaponPlace
                    : ThrustPlace;

            case 4: // ShieldType
                return onBody ? ShieldPlace : None;

            case 14:
                return onBody ? ThrustPlace : None;

            default:
                return None;
        }
    }

    /// <summary>
    /// Takes up to <paramref name="owed"/> gold from the stack at
    /// <paramref name="slot"/>; returns what is still owed.
    /// </summary>
    public int TakeGoldFrom(PartyMember member, int memberNumber,
                            int slot, int owed)
    {
        InventoryItem item = member.Items[slot];
        // Example: a 30-charge stack owing 50 is emptied and 20 is still owed.
        if (owed > item.Charges)
        {
            owed -= item.Charges;
            member.Gold -= item.Charges;
            item.Charges = 0;
            if (memberNumber != None)
            {
                Remove(memberNumber, slot);
            }
            else if (slot == 0)
            {
                // Slot 0 keeps its record with zero charges.
                item.Charges = 0;
            }
            else
            {
                item.Id = 0;
            }
        }
        else
        {
            item.Charges -= owed;
            member.Gold -= owed;
            owed = 0;

            if (memberNumber != None)
            {
                seams.TellItem(memberNumber, slot);
            }
        }

        // Member.Gold never ends below zero here.
        if (member.Gold < 0)
        {
            member.Gold = 0;
        }

        return owed;
    }

    /// <summary>Takes gold from the pack's gold stacks, without an
    /// announce.</summary>
    public int TakeGold(PartyMember member, int memberNumber, int amount)
    {
        for (int s = 0; s < PackSlots; s++)
        {
            if (member.Items[s].Id == GoldKind)
            {
                amount = TakeGoldFrom(member, memberNumber, s, amount);
                if (amount == 0)
                {
                    return s;
                }
            }
        }

        // Running out of stacks before the debt is paid zeroes the purse and returns None; stacks
        // already drained stay drained.
        member.Gold = 0;
        return None;
    }

    /// <summary>Hands gold in: the gold stacks first, else a fresh
    /// gold item.</summary>
    public void GiveGold(PartyMember member, int memberNumber, int amount)
    {
        InventoryItem hand = new InventoryItem();
        maker.Make(hand, GoldKind, MakeMode.Whole);
        hand.Charges = amount;
        // Handed, so Give copies this item rather than making one.
        Give(member, memberNumber, GoldKind, ItemSource.Handed, hand, out _);
    }

    /// <summary>Empties every gold stack in the pack.</summary>
    public void TakeAllGold(PartyMember member, int memberNumber)
    {
        for (int s = 0; s < PackSlots; s++)
        {
            InventoryItem item = member.Items[s];
            if (item.Id != GoldKind)
            {
                continue;
            }

            // Charges go first so slot 0, which keeps its id, still ends empty.
            item.Charges = 0;
            if (memberNumber != None)
            {
                Remove(memberNumber, s);
            }
            else if (s != 0)
            {
                item.Id = 0;
            }
        }

        member.Gold = 0;
    }

    /// <summary>Pools the purse of every record in
    /// <paramref name="localRecords"/> on <paramref name="to"/>; only
    /// done when no <paramref name="memberNumber"/> is given.</summary>
    public void PoolGold(PartyMember to, int memberNumber,
                         IReadOnlyList<PartyMember> localRecords)
    {
        if (memberNumber != None)
        {
            return;
        }

        int gold = 0;
        foreach (PartyMember m in localRecords)
        {
            gold += GoldIn(m);
            // Each record is emptied silently, with no world updates.
            TakeAllGold(m, None);
        }

        // If to is also in localRecords, its own gold is counted and given back to it.
        GiveGold(to, None, gold);
    }

    /// <summary>Adjusts a member's gold: positive gives it, negative or
    /// zero takes it.</summary>
    public void ChangeGold(int memberNumber, int amount)
    {
        PartyMember member = party[memberNumber];
        if (amount > 0)
        {
            GiveGold(member, memberNumber, amount);
        }
        else
        {
            // Zero takes nothing: the first gold stack is told unchanged, or with no stacks the
            // purse is set to 0.
            TakeGold(member, memberNumber, amount < 0 ? -amount : amount);
        }
    }

    /// <summary>The next thrown weapon's slot, <c>-1</c> for none.</summary>
    private int NextThrownSlot(PartyMember member) =>
        (weapons ?? throw Equipment.OutsideTheWorld()).Pouch(
            member, k => k.Category == 1 && k.WeaponKind == 1);

    // The places in a member's ready cursors.
    private static class Cursor
    {
        public const int Current = 0;
        public const int BowQuiver = 1;
        public const int PrimaryWeapon = 2;
        public const int Spell = 4;
    }

    // Item and kind flag bits.
    private static class ItemFlagValues
    {
        public const int UnTouched = 4;
        public const int MakeMatters = 8;
        public const int UseInWorldForQuantity = 16;
        public const int ThrustingPosition = 32;
        public const int UsingAnimation = 512;
    }
}
