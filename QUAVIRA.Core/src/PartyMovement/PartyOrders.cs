using System;
using System.Collections.Generic;

#pragma warning disable IDE0058, CA1305

namespace QUAVIRA.Core.PartyMovement;

using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;


/// <summary>The orders a party member takes: the walk to each target and the deed done once
/// the member stands within reach of it. Works over the party's order arrays
/// (<see cref="PartyMotion"/>'s OrderType/OrderTarget/OrderPlace/OrderSpoke/OrderItem/LatchedProp)
/// and the object under the target's index (ObjectWorld.CreatureObjects/TerrainObjects).</summary>
public sealed class PartyOrders
{
    private readonly ObjectWorld objects;
    private readonly PartyMotion motion;
    private readonly IOrderSeams orderSeams;

    private const int OnMyWay = 3;
    private const int TooHeavy = 28;
    private const double ReachNear = 512d;
    private const double ReachChest = 256d;
    private const double ReachMount = 768d;
    private const double ReachLong = 1024d;
    private const double ReachFountain = 128d;
    private const int LeastPropReach = 512;
    private const int AttachPointOfRider = 24;
    private const float MoveStop = 32f;
    private const float FarCreature = 16384f;
    private const int MountLimitNear = 528;
    private const int MountLimitFar = 2048;
    private const double TouchBelow = -512d;
    private const double TouchAbove = 512d;
    private const int LongToolSpoke = 1;
    private const int LongToolProp = 65;
    private const int LongToolReady = 17;
    private const int LongToolItem = 76;
    private const int GiveReady = 31;
    private const int SpecialSwitchSpoke = 6;

    /// <param name="world">the two object tables orders read</param>
    /// <param name="state">the movement state orders write: OrderType/OrderTarget/OrderPlace/
    /// OrderSpoke/OrderItem/LatchedProp and the member creature's walk</param>
    /// <param name="seams">facts and deeds the game supplies</param>
    public PartyOrders(ObjectWorld world, PartyMotion state, IOrderSeams seams)
    {
        objects = world;
        motion = state;
        orderSeams = seams;
    }

    /// <summary>ordering a member to take an item: the target is an item whose reference has
    /// bit 25 clear and whose object exists.</summary>
    public void GiveTake(int member, uint target)
    {
        // A reference with bit 25 set is refused even when it names an item.
        if (new ObjectRef(target).IsItem && (target & 0x02000000u) == 0
            && Thing(target) != null)
        {
            Give(member, OrderType.Take, target);
        }
    }

    /// <summary>the "Use" path for one of the prop orders: the target is a prop with an object
    /// whose kind flags allow the given use.</summary>
    public void GiveUse(int member, OrderType type, uint target)
    {
        ObjectRef reference = new(target);
        if (reference.IsProp && Thing(target) != null
            && orderSeams.Prop(Index(target)).Item2 is { } prop)
        {
            bool applies = type switch
            {
                OrderType.Switch => (prop.Kind & 0x01) != 0,
                OrderType.Chest => (prop.Kind & 0x10) != 0,
                OrderType.Smash => (prop.Kind2 & 0x40) != 0,
                OrderType.Fountain => (prop.Kind2 & 0x80) != 0,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, "not a prop's use"),
            };
            if (applies)
            {
                Give(member, type, target);
            }
        }
    }

    /// <summary>the mount order: the target is a creature in use, not one of the first six,
    /// whose type is rideable (kind flags 0x02 or 0x40, or second kind flags 0x01).</summary>
    public void GiveMount(int member, uint target)
    {
        // The first six creatures can never be mounted, whatever their type.
        if (new ObjectRef(target).IsCreature
            && CreatureAt(target) is { InUse: not 0 } creature
            && Index(target) >= 6
            && creature.Type is { } type
            && ((type.KindFlags & 0x40) != 0 || (type.KindFlags & 0x02) != 0
                || (type.KindFlags2 & 0x01) != 0))
        {
            Give(member, OrderType.Mount, target);
        }
    }

    /// <summary>the latch order on a prop: the target is a prop with an object whose kind has a
    /// mass and whose radius is at least 1; otherwise the member answers that it is too heavy.</summary>
    public void GiveLatchProp(int member, uint target)
    {
        if (new ObjectRef(target).IsProp && Thing(target) is { } host)
        {
            // A prop with no kind falls back to the default, whose zero mass makes the member
            // answer that it is too heavy.
            PropKind kind = orderSeams.Prop(Index(target)).Item2 ?? default;
            // The top bit of Mass is ignored; a radius below 1 also counts as too heavy.
            if ((kind.Mass & 0x7FFFFFFFu) == 0 || X87.BitsBelow(host.ModelRadius, 1f))
            {
                orderSeams.Talk(member, TooHeavy);
            }
            else
            {
                Give(member, OrderType.LatchProp, target);
            }
        }
    }

    /// <summary>the latch order on a creature body: the target is a creature in use with a
    /// death state of at least 1.</summary>
    public void GiveLatchBody(int member, uint target)
    {
        if (new ObjectRef(target).IsCreature && CreatureAt(target) is { InUse: not 0 } creature
            && creature.DeathState >= 1)
        {
            Give(member, OrderType.LatchBody, target);
        }
    }

    /// <summary>ordering a member to give the item in a slot to a character: the target is a
    /// creature in use, the slot holds an item, and the target is not the member itself.</summary>
    public void GiveItem(int member, uint target, int slot)
    {
        if (new ObjectRef(target).IsCreature && CreatureAt(target) is { InUse: not 0 } receiver
            && orderSeams.ItemInSlot(member, slot) != 0 && Index(target) != member)
        {
            // The slot is stored before the order is given. Execute reads it back each beat and
            // clears the order once the slot is empty.
            motion.OrderItem[member] = (byte)slot;
            Give(member, OrderType.Give, target);
        }
    }

    /// <summary>ordering a member to the spot or creature the player clicked — the Move order.</summary>
    /// <param name="target">the clicked creature or object reference; 0 when the ground was clicked</param>
    /// <param name="place">the ground point used when the target is not a creature</param>
    public void GiveMove(int member, uint target, Vec3 place)
    {
        // OrderTarget is set before AimAt reads it. A ground click (target 0) keeps the given
        // place and never goes through AimAt.
        motion.OrderType[member] = (short)OrderType.Move;
        motion.OrderTarget[member] = target;
        motion.OrderSpoke[member] = 0;
        if (new ObjectRef(target).IsCreature)
        {
            AimAt(member);
        }
        else
        {
            // The place argument is used only here; for a creature target AimAt supplies the
            // place.
            motion.OrderPlace[member] = place;
            HandToWalk(member);
        }
        // Only the Move order sets this flag, and it is set even when AimAt has just cleared the
        // order.
        Member(member).Creature.AiFlags |= 0x10000;
        orderSeams.OrdersTold(member);
    }

    /// <summary>the common order setup: write the order, aim, announce.</summary>
    private void Give(int member, OrderType type, uint target)
    {
        // The order fields must be written before AimAt, which reads OrderTarget and may clear the
        // order. When it clears, OrdersTold runs inside Clear and again below.
        motion.OrderType[member] = (short)type;
        motion.OrderTarget[member] = target;
        motion.OrderSpoke[member] = 0;
        AimAt(member);
        orderSeams.OrdersTold(member);
    }

    /// <summary>where the member should stand for the order at hand: a creature target's
    /// collision base (or, for a rideable creature, its position or attach point lifted by the
    /// member's model lift), or an object target's position raised to the ground over open
    /// areas and shortened by the camera ray inside an area; a target that cannot be resolved
    /// clears the order.</summary>
    public void AimAt(int member)
    {
        uint target = motion.OrderTarget[member];
        WorldObject avatar = Member(member);
        if (new ObjectRef(target).IsCreature)
        {
            // A missing creature, one not in use, or one with flag 0x02 clears the order.
            if (CreatureObject(target) is not { Creature: { InUse: not 0, AiFlags: var flags } creature } partner
                || (flags & 0x02) != 0)
            {
                Clear(member);
                return;
            }
            motion.OrderPlace[member] = partner.CollisionBase;
            // a rideable creature: its own position lifted by the member's model lift, or its
            // attach point when it has one
            if (partner.Creature.Type is { } ridden
                && ((ridden.KindFlags & 0x40) != 0 || (ridden.KindFlags & 0x80) != 0
                    || (ridden.KindFlags2 & 0x01) != 0))
            {
                Vec3 at = creature.Position;
                motion.OrderPlace[member] = at with { Y = (float)((double)avatar.ModelLift + at.Y) };
                if (orderSeams.AttachPoint(partner) is { } vehicle)
                {
                    motion.OrderPlace[member] = vehicle with
                    {
                        Y = (float)((double)avatar.ModelLift + vehicle.Y),
                    };
                }
            }
        }
        else
        {
            // The object branch goes on only when bit 27 or bit 30 of the reference is set (0x48
            // shifted up by 24); any other reference, or one with no object, clears the order.
            if (((target >> AttachPointOfRider) & 0x48u) == 0
                || Thing(target) is not { } anchor)
            {
                Clear(member);
                return;
            }
            motion.OrderPlace[member] = anchor.Position;
            int area = orderSeams.Areas.AreaAt(anchor.Position); // -1 = none
            if (area == -1 || orderSeams.IsOpen(area, anchor.Position))
            {
                Vec3 onGround = orderSeams.Ground.AdjustBase(anchor.Position, avatar.ModelLift);
                // This only ever raises the place to the ground, never lowers it. Written as a
                // negated >= so a NaN height is also replaced by the ground height.
                if (!(motion.OrderPlace[member].Y >= onGround.Y))
                {
                    motion.OrderPlace[member] = motion.OrderPlace[member] with { Y = onGround.Y };
                }
            }
            // This runs after the ground lift, so inside an open area the lifted place is what the
            // camera ray shortens.
            if (area != -1)
            {
                motion.OrderPlace[member] = orderSeams.CameraHit(avatar.CollisionBase,
                    motion.OrderPlace[member]);
            }
        }
        HandToWalk(member);
    }

    /// <summary>hand the place to the member's walk with the ground-plane distance to go.</summary>
    private void HandToWalk(int member)
    {
        WorldObject avatar = Member(member);
        Vec3 goal = motion.OrderPlace[member];
        Creature walker = avatar.Creature;
        walker.WalkGoal = goal;
        Vec3 from = avatar.CollisionBase;
        Vec3 levelled = goal with { Y = avatar.CollisionBase.Y };
        // The walk distance ignores height: the goal is levelled to the member's own base before
        // measuring.
        walker.WalkDistance = X87.Chop(Distance(from, levelled));
    }

    /// <summary>each beat, re-find the order's target and keep the order if it stands — else clear.</summary>
    public void Follow(int member, OrderFacts facts)
    {
        OrderType order = (OrderType)motion.OrderType[member];
        // Follow acts only where the facts say it follows here; Execute uses OwnedHere instead.
        if (!facts.FollowsHere || order == 0)
        {
            return;
        }
        // A member whose own death state is not 0 loses any order.
        if (Member(member).Creature.DeathState != 0)
        {
            Clear(member);
            return;
        }
        uint target = motion.OrderTarget[member];
        switch (order)
        {
            case OrderType.Take:
            case OrderType.Chest:
            case OrderType.Switch:
            case OrderType.LatchProp:
            case OrderType.Smash:
            case OrderType.Fountain:
                // Keeping the order re-aims it, so the place follows a target that moves.
                Keep(member, Thing(target) != null);
                break;
            case OrderType.Mount:
            case OrderType.Give:
                Keep(member, CreatureAt(target) is { InUse: not 0, AiFlags: var flags }
                    && (flags & 0x02) == 0);
                break;
            case OrderType.LatchBody:
                Keep(member, CreatureAt(target) is { InUse: not 0, DeathState: >= 1 });
                break;
            case OrderType.Move:
                // a creature move target stays while it is in use, below death state 3 (or one
                // of the first six creatures) and not flagged 0x02; an object target always stays
                if (new ObjectRef(target).IsCreature)
                {
                    Keep(member, CreatureAt(target) is { InUse: not 0, DeathState: var death, AiFlags: var moveFlags }
                        && (death < 3 || Index(target) < 6) && (moveFlags & 0x02) == 0);
                }
                break;
        }
    }

    /// <summary>the common keep/clear: keep = re-aim; lost = clear.</summary>
    private void Keep(int member, bool there)
    {
        if (there)
        {
            AimAt(member);
        }
        else
        {
            Clear(member);
        }
    }

    /// <summary>one beat of the order run: the member within reach of its target fires the
    /// deed and clears the order; a member still on the way says so once and waits.</summary>
    public void Execute(int member, OrderFacts facts)
    {
        // An order type of 0 means there is no order, and nothing is done.
        OrderType order = (OrderType)motion.OrderType[member];
        if (!facts.OwnedHere || order == 0)
        {
            return;
        }
        WorldObject avatar = Member(member);
        if (avatar.Creature.DeathState != 0)
        {
            Clear(member);
            return;
        }
        uint target = motion.OrderTarget[member];
        double radius = avatar.ModelRadius;
        switch (order)
        {
            case OrderType.Take:
            {
                // reach: own radius + 512 + 256, plus 1024 with the long tool on its prop
                if (Thing(target) is null)
                {
                    Clear(member);
                    break;
                }
                // For example, an own radius of 64 gives 832, or 1856 with the long tool.
                int reach = X87.Chop(radius + ReachNear + ReachChest);
                bool longTool = facts.Spoke == LongToolSpoke
                    && orderSeams.Prop(Index(target)).Item1 == LongToolProp
                    && facts.ReadyMode == LongToolReady
                    && orderSeams.ItemInSlot(member, facts.ReadyData) == LongToolItem;
                if (longTool)
                {
                    reach = X87.Chop(reach + ReachLong);
                }
                DoOrWalk(member, InTouch(member, target, reach, false), OrderDeed.TakeItem, target,
                    longTool ? 1 : 0);
                break;
            }
            case OrderType.Chest:
                if (Thing(target) is null)
                {
                    Clear(member);
                    break;
                }
                // reach: own radius + the prop's radius + 256
                DoOrWalk(member, InTouch(member, target,
                    X87.Chop(radius + Thing(target)!.ModelRadius + ReachChest), false),
                    OrderDeed.Inspect, target, 0);
                break;
            case OrderType.Switch:
                if (Thing(target) is not { } switchThing)
                {
                    Clear(member);
                    break;
                }
                // reach: the prop's radius (at least 512) + own radius + 512
                int switchReach = X87.Chop(AtLeastPropReach(X87.Chop(switchThing.ModelRadius))
                    + radius + ReachNear);
                if (facts.Spoke == SpecialSwitchSpoke && target == orderSeams.SpecialSwitchTag())
                {
                    switchReach = X87.Chop(switchReach + ReachLong);
                }
                DoOrWalk(member, InTouch(member, target, switchReach, false),
                    OrderDeed.HitSwitch, target, 0);
                break;
            case OrderType.Smash:
            case OrderType.Fountain:
            {
                // reach: the prop's radius (at least 512) + own radius + 512 (smash) or 128 (fountain)
                if (Thing(target) is not { } propThing)
                {
                    Clear(member);
                    break;
                }
                // For example, a prop radius of 700 and an own radius of 64 give 1276 for smash
                // and 892 for fountain.
                int reach = X87.Chop(AtLeastPropReach(X87.Chop(propThing.ModelRadius))
                    + radius + (order == OrderType.Smash ? ReachNear
                        : ReachFountain));
                DoOrWalk(member, InTouch(member, target, reach, false),
                    order == OrderType.Smash ? OrderDeed.Smash : OrderDeed.Fountain, target, 0);
                break;
            }
            case OrderType.Mount:
                if (CreatureObject(target) is not { Creature: { InUse: not 0, AiFlags: var mixedFlags } mount } mixed
                    || (mixedFlags & 0x02) != 0)
                {
                    Clear(member);
                    break;
                }
                if (mount.Type is { } mountType
                    && ((mountType.KindFlags & 0x40) != 0 || (mountType.KindFlags2 & 0x01) != 0))
                {
                    int limit = (mountType.KindFlags & 0x40) != 0 ? MountLimitNear : MountLimitFar;
                    // This is a full three-dimensional distance to the aimed place, not InTouch.
                    // Kind flag 0x40 must come within 528; the other rideables here must come
                    // within 2048.
                    bool there = limit > Distance(avatar.CollisionBase, motion.OrderPlace[member]);
                    DoOrWalk(member, there, OrderDeed.Mount, target, 0);
                    break;
                }
                // Creatures that are not rideable through 0x40 or second flag 0x01 (flag 0x02
                // alone, for one) use the plain touch test. For example, radii 64 and 100 give a
                // reach of 932.
                DoOrWalk(member, InTouch(member, target,
                    X87.Chop(radius + mixed.ModelRadius + ReachMount), true),
                    OrderDeed.Mount, target, 0);
                break;
            case OrderType.LatchProp:
            {
                if (Thing(target) is not { } grip)
                {
                    Clear(member);
                    break;
                }
                // A prop the member already holds counts as reached whatever the distance.
                bool there = InTouch(member, target,
                    X87.Chop(radius + grip.ModelRadius + ReachChest), false)
                    || target == (uint)motion.LatchedProp[member];
                DoOrWalk(member, there, OrderDeed.Latch, target, 0);
                break;
            }
            case OrderType.Give:
                // Besides the target, Give needs ready mode 31 and a filled slot at every beat,
                // not only when the order is given.
                if (CreatureObject(target) is not { Creature: { InUse: not 0, AiFlags: var giveFlags } } giver
                    || (giveFlags & 0x02) != 0 || facts.ReadyMode != GiveReady
                    || orderSeams.ItemInSlot(member, motion.OrderItem[member]) == 0)
                {
                    Clear(member);
                    break;
                }
                DoOrWalk(member, InTouch(member, target,
                    X87.Chop(radius + giver.ModelRadius + ReachMount), true),
                    OrderDeed.GiveItem, (uint)Index(target), motion.OrderItem[member]);
                break;
            case OrderType.LatchBody:
                // A body target only stays valid from death state 1 upwards.
                if (CreatureObject(target) is not { Creature: { InUse: not 0, DeathState: >= 1 } } body)
                {
                    Clear(member);
                    break;
                }
                DoOrWalk(member, InTouch(member, target,
                    X87.Chop(radius + body.ModelRadius + ReachChest), true)
                    || target == (uint)motion.LatchedProp[member],
                    OrderDeed.Latch, target, 0);
                break;
            case OrderType.Move:
                ExecuteMove(member, target);
                break;
        }
    }

    /// <summary>one beat of a Move order: a creature target that is gone, flagged 0x02, or at
    /// death state 3 or more (outside the first six) clears the order; otherwise the order clears
    /// once the remaining ground-plane distance is below the arrival reach (32 plus a creature
    /// target's model radius), and a creature target beyond 16384 counts as reached.</summary>
    private void ExecuteMove(int member, uint target)
    {
        float reach = MoveStop;
        if (new ObjectRef(target).IsCreature)
        {
            int partner = Index(target);
            // A creature in the first six stays a valid target at any death state.
            if (CreatureObject(target) is not { Creature: { InUse: not 0, DeathState: var partnerDeath, AiFlags: var flags } } thing
                || !((partnerDeath < 3 || partner < 6) && (flags & 0x02) == 0))
            {
                Clear(member);
                return;
            }
            reach = (float)((double)reach + thing.ModelRadius);
        }
        WorldObject avatar = Member(member);
        Vec3 walked = avatar.Creature.WalkGoal;
        Vec3 levelled = walked with { Y = avatar.CollisionBase.Y };
        float remaining = Distance(avatar.CollisionBase, levelled);
        // A creature target more than 16384 away on the ground plane counts as reached, so the
        // order clears.
        if (new ObjectRef(target).IsCreature && X87.BitsAbove(remaining, FarCreature))
        {
            remaining = 0f;
        }
        // This also clears when the distance is NaN, because the test is a negated >=. For
        // example, a creature target of radius 48 clears inside 80.
        if (!(remaining >= reach))
        {
            Clear(member);
        }
    }

    /// <summary>in reach: fire the deed and clear; else say the on-the-way line once.</summary>
    private void DoOrWalk(int member, bool there, OrderDeed deed, uint target, int extra)
    {
        if (there)
        {
            // The deed runs before the order is cleared, and the order is cleared after every
            // deed.
            orderSeams.Do(deed, member, target, extra);
            Clear(member);
        }
        else if (motion.OrderSpoke[member] == 0)
        {
            motion.OrderSpoke[member] = 1;
            orderSeams.Talk(member, OnMyWay);
        }
    }

    /// <summary>the deed reach test between a member and its order target: the target's tag
    /// (a creature target's collision base, else the object's position lifted by its model lift)
    /// must lie no more than 512 below the member's feet and no more than 512 above its top,
    /// and the horizontal distance must be at most <paramref name="reach"/>.</summary>
    public bool InTouch(int member, uint target, int reach, bool creature)
    {
        WorldObject avatar = Member(member);
        Creature body = avatar.Creature;
        Vec3 tag;
        if (creature)
        {
            // Execute has already checked that the target exists before calling this.
            tag = CreatureObject(target)!.CollisionBase;
        }
        else
        {
            WorldObject host = Thing(target)!;
            tag = host.Position with { Y = (float)((double)host.Position.Y + host.ModelLift) };
        }
        // The height window is measured from the member's feet and its top. For example, feet at
        // 100 and height 200 accept a target tag height from -412 to 812.
        if (body.Position.Y + TouchBelow > tag.Y)
        {
            return false;
        }
        if (!(body.Position.Y + (double)body.Height + TouchAbove >= tag.Y))
        {
            return false;
        }
        return reach >= Distance(avatar.CollisionBase, tag with { Y = avatar.CollisionBase.Y });
    }

    /// <summary>clear the member's order and announce it.</summary>
    private void Clear(int member)
    {
        motion.ClearOrder(member);
        orderSeams.OrdersTold(member);
    }

    /// <summary>the sqrt(sum of squared deltas) distance.</summary>
    public static float Distance(Vec3 from, Vec3 to)
    {
        Vec3 delta = VectorMath.Delta(from, to);
        return (float)X87.Sqrt(VectorMath.Dot(delta, delta));
    }

    /// <summary>the index half of the reference word.</summary>
    private static int Index(uint target) => new ObjectRef(target).Index;

    /// <summary>the reach floor: the radius when it is at least 512, else 512.</summary>
    private static int AtLeastPropReach(int radius) =>
        radius >= LeastPropReach ? radius : LeastPropReach;

    /// <summary>
    /// A member number is used directly as its creature index, which is why GiveItem compares
    /// Index(target) with member.
    /// </summary>
    private WorldObject Member(int member) => objects.CreatureObjects[member];

    /// <summary>
    /// A missing index yields null, which the order code treats as a lost target.
    /// </summary>
    private WorldObject? Thing(uint target) => objects.TerrainObjects.GetValueOrDefault(Index(target));

    private WorldObject? CreatureObject(uint target) => objects.CreatureObjects.GetValueOrDefault(Index(target));

    private Creature? CreatureAt(uint target) => CreatureObject(target)?.Creature;
}
