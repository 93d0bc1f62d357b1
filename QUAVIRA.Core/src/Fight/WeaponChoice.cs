/*
 * Decides whether a party member or creature can fight a target with the weapon in hand or in the
 * second hand, swaps the two when the second suits better, and refills the ammunition and weapon
 * ready slots from worn gear and pouches. Member Ready entries hold inventory slot indices, while
 * creature Equipment entries hold item kinds, so the two paths mirror each other with different
 * lookups. Fitness gives Fits (0) or Unfit (-1). It combines Usable, the reach geometry in
 * Reaches, and a check that a kind 2 weapon has matching ammunition readied. Swaps and quiver
 * changes are reported through the deed seams.
 */
using System;
using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// Weapon fitness, reach, swap, SWAP_IT and QUIVER.
/// </summary>
public sealed class WeaponChoice
{
    const int NoSlot = -1;
    /// <summary>
    /// Hand through AmmunitionSlot index the Ready and Equipment arrays; Fists through LastPouch
    /// are inventory slots stored in Ready.
    /// </summary>
    const int Hand = 0, SecondHand = 2, AmmunitionSlot = 4, OffHand = 1;
    const int Belt = 3, Fists = 56, WornWeapon = 66, WornBow = 67;
    const int FirstPouch = 68, LastPouch = 70;
    const int UnderwaterCrossbow = 155, UnderwaterSpear = 559;
    /// <summary>
    /// Model radii below 512 are raised to 512, so only the excess over it lengthens reach.
    /// </summary>
    const int SmallestRadius = 512;
    const double ReachMargin = 64;

    public const int Fits = 0, Unfit = -1;

    readonly CreatureTable table;
    readonly ObjectWorld world;
    readonly Party party;
    readonly IReadOnlyList<ItemKind> items;
    readonly IFightDeedSeams seams;

    public WeaponChoice(CreatureTable table, ObjectWorld world, Party party,
        IReadOnlyList<ItemKind> items, IFightDeedSeams seams)
    {
        this.table = table;
        this.world = world;
        this.party = party;
        this.items = items;
        this.seams = seams;
    }

    public int MemberWeapon(int member, int target, int slot)
    {
        if (slot == NoSlot)
            return Unfit;
        PartyMember pc = party[member];
        short item = pc.Items[slot].Id;
        if (item == 0)
            return Unfit;
        if (!Usable(member, target, item))
            return Unfit;
        // Kind 2 weapons also need readied ammunition whose WeaponKind equals the weapon's
        // AmmunitionKind.
        if (items[item].WeaponKind != 2)
            return Fits;
        short ammo = pc.Ready[AmmunitionSlot];
        if (ammo == NoSlot)
            return Unfit;
        short shell = pc.Items[ammo].Id;
        if (shell == 0 || items[item].AmmunitionKind != items[shell].WeaponKind)
            return Unfit;
        return Fits;
    }

    public int CreatureWeapon(int mon, int target, int item)
    {
        if (item <= 0 || !Usable(mon, target, item))
            return Unfit;
        if (items[item].WeaponKind != 2)
            return Fits;
        // Creature ammunition is an item kind; zero or negative means none.
        short ammo = table[mon].Equipment[AmmunitionSlot];
        if (ammo <= 0 || items[item].AmmunitionKind != items[ammo].WeaponKind)
            return Unfit;
        return Fits;
    }

    bool Usable(int mon, int target, int item)
    {
        if (table[target].InUse == 0)
            return false;
        ItemKind data = items[item];
        if (data.Category != 1)
            return false;
        // Kind 0 weapons are judged by Reaches. Other kinds fail when MinimumReach lies above the
        // distance between collision bases, and with the head under water only the two underwater
        // items work.
        if (data.WeaponKind == 0)
            return Reaches(mon, target, item);
        float distance = PartyOrders.Distance(world.CreatureObjects[mon].CollisionBase, world.CreatureObjects[target].CollisionBase);
        if (X87.Above(data.MinimumReach, distance))
            return false;
        return (table[mon].Flags & MoveFlags.HeadUnder) == 0 || item == UnderwaterCrossbow || item == UnderwaterSpear;
    }

    public bool Reaches(int attacker, int defender, int item)
    {
        if (defender == NoSlot)
            return false;
        int reach = items[item].Reach;
        Creature seat = table[attacker];
        Creature curve = table[defender];
        // Vertical overlap uses integer division: the attacker's top plus reach/3 must reach the
        // defender's Y, and the defender's top plus reach/4 must reach the attacker's.
        if (!((seat.Position.Y + (double)seat.Height + reach / 3) >= curve.Position.Y))
            return false;
        if (!((curve.Position.Y + (double)curve.Height + reach / 4) >= seat.Position.Y))
            return false;
        // With reach 100 and radii 600 and 400, sword is 600 and body 512, so reach becomes 188
        // and edge 252; the blow lands if the flat distance is under 252.
        int sword = AtLeastSmallest(X87.Chop(world.CreatureObjects[attacker].ModelRadius));
        int body = AtLeastSmallest(X87.Chop(world.CreatureObjects[defender].ModelRadius));
        reach += body - SmallestRadius + (sword - SmallestRadius);
        int edge = X87.Chop(reach + ReachMargin);
        // Distance ignores height by giving the defender the attacker's Y.
        float across = PartyOrders.Distance(seat.Position,
            curve.Position with { Y = seat.Position.Y });
        return edge > across;
    }

    static int AtLeastSmallest(int radius)
        => radius < SmallestRadius ? SmallestRadius : radius;

    /// <summary>Party READY.</summary>
    public int ReadyMember(int member, int target)
    {
        PartyMember pc = party[member];
        short primary = pc.Ready[Hand];
        short spare = pc.Ready[SecondHand];
        // If the second hand does not fit, a fitting primary gives Fits unchanged. Otherwise the
        // slots may still swap, but the result is Unfit. If the second fits, they swap when the
        // primary does not fit or when ThrownBeforeClose holds.
        if (MemberWeapon(member, target, spare) != Fits)
        {
            if (MemberWeapon(member, target, primary) == Fits)
                return Fits;
            if (ThrownBeforeClose(pc.ItemIdAt(primary), pc.ItemIdAt(spare)))
                SwapMember(member);
            return Unfit;
        }
        if (MemberWeapon(member, target, primary) != Fits || ThrownBeforeClose(pc.ItemIdAt(primary), pc.ItemIdAt(spare)))
            SwapMember(member);
        return Fits;
    }

    /// <summary>Creature READY.</summary>
    public int ReadyCreature(int mon, int target)
    {
        Creature c = table[mon];
        short primary = c.Equipment[Hand];
        short spare = c.Equipment[SecondHand];
        if (CreatureWeapon(mon, target, spare) != Fits)
        {
            if (CreatureWeapon(mon, target, primary) == Fits)
                return Fits;
            if (ThrownBeforeClose(primary, spare))
                SwapCreature(mon);
            return Unfit;
        }
        if (CreatureWeapon(mon, target, primary) != Fits || ThrownBeforeClose(primary, spare))
            SwapCreature(mon);
        return Fits;
    }

    /// <summary>
    /// True when the first item has a nonzero weapon kind and the second has kind 0.
    /// </summary>
    bool ThrownBeforeClose(int first, int second)
        => items[first].WeaponKind != 0 && items[second].WeaponKind == 0;

    /// <summary>SWAP_IT.</summary>
    public void RequestSwap(int member)
    {
        if (table[member].InUse != 0)
            SwapMember(member);
    }

    void SwapMember(int member)
    {
        PartyMember pc = party[member];
        short spare = pc.Ready[SecondHand];
        if (spare == NoSlot)
            return;
        // Exchanges the hand and second hand slots; the seam gets the item now in hand. An empty
        // second hand leaves both unchanged.
        pc.Ready[SecondHand] = pc.Ready[Hand];
        pc.Ready[Hand] = spare;
        seams.WeaponSwapped(member, pc.ItemIdAt(spare));
    }

    public void SwapCreature(int mon)
    {
        Creature c = table[mon];
        short spare = c.Equipment[SecondHand];
        if (spare <= 0)
            return;
        c.Equipment[SecondHand] = c.Equipment[Hand];
        c.Equipment[Hand] = spare;
        // Creatures also refresh WeaponReach from the new hand item.
        c.WeaponReach = items[spare].Reach;
        seams.WeaponSwapped(mon, spare);
    }

    public void ReQuiver(int member)
    {
        PartyMember pc = party[member];
        short bow = pc.Items[WornBow].Id;
        // With a bow worn, only an empty ammunition slot is refilled, from the first pouch holding
        // category 2 ammunition of the bow's kind.
        if (bow != 0)
        {
            if (items[bow].Category == 1 && items[bow].WeaponKind == 2 && pc.Ready[AmmunitionSlot] == NoSlot)
            {
                int pouch = Pouch(pc, k => k.Category == 2 && k.WeaponKind == items[bow].AmmunitionKind);
                if (pouch != NoSlot)
                {
                    pc.Ready[AmmunitionSlot] = (short)pouch;
                    seams.QuiverTold(member);
                }
            }
            return;
        }
        // Without a bow, ready slots reset only when the second hand is empty: the hand falls back
        // to Fists, or to the worn weapon if present.
        short last = pc.Ready[Hand];
        if (pc.Ready[SecondHand] != NoSlot)
            return;
        pc.Ready[Hand] = Fists;
        pc.Ready[OffHand] = NoSlot;
        pc.Ready[SecondHand] = NoSlot;
        pc.Ready[Belt] = NoSlot;
        if (pc.Items[WornWeapon].Id != 0)
            pc.Ready[Hand] = WornWeapon;
        // The first pouch weapon of kind 1 fills the second hand; the seam hears of that, or of
        // any change to the hand.
        int weapon = Pouch(pc, k => k.Category == 1 && k.WeaponKind == 1);
        if (weapon != NoSlot)
        {
            pc.Ready[SecondHand] = (short)weapon;
            seams.QuiverTold(member);
        }
        else if (pc.Ready[Hand] != last)
            seams.QuiverTold(member);
    }

    internal int Pouch(PartyMember pc, Func<ItemKind, bool> matches)
    {
        // Scans the three pouch slots 68 to 70 in order and returns the first non-empty match.
        for (int slot = FirstPouch; slot <= LastPouch; slot++)
        {
            short item = pc.Items[slot].Id;
            if (item != 0 && matches(items[item]))
                return slot;
        }
        return NoSlot;
    }
}
