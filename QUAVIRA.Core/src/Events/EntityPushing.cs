using System;
using System.Collections.Generic;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

/// <summary>
/// EventEntityPushObject (door.c:435) — what a sliding or a turning
/// brush does to whatever is standing where it swings round.
/// </summary>
/// <remarks>
/// The nine grid cells around the door are walked twice: once to
/// remember where every object stood, so that a slide that is held
/// can put them all back, and once to push each body or item that
/// the brush's move hits.
/// </remarks>
public sealed class EntityPushing : IEntityPushSeams
{
    private readonly ObjectWorld _world;
    private readonly IDoorPushSeams _seams;
    private readonly Func<BspEntities, BspMover> _movers;
    private readonly ClipHullSizes _hulls;

    // cast13094: the object kinds, in the tag's top byte.
    private const byte CreatureKind = 0x20;
    private const byte ItemKind = 0x40;
    private const byte PropKind = 0x08;

    // objectc.c:1230: an object marked here is not pushed again
    private const byte NotPushed = 0x20;

    /// <summary>
    /// OBJECT_FLAGS_MASK.
    /// </summary>
    private const byte FlagsKept = 0x7F;

    /// <summary>
    /// eventsc.c:2180.
    /// </summary>
    private const int Turns = 2;

    /// <summary>
    /// StateDeathStateDeadWithCorpse, the lowest of the "gone" values.
    /// Only a body below it is pushed.
    /// </summary>
    private const int Dying = 3;

    /// <summary>
    /// A body whose blocking a door holds rather than stops.
    /// </summary>
    private const int PushLock = 0x20000000;

    private const int NoMount = -1;

    /// <summary>
    /// The object grid's cells along either side.
    /// </summary>
    private const int GridCells = 96;

    // cast605: world units to BSP units and back.
    private const float BspScale = 1f / 16f;
    private const float WorldScale = 16f;

    // cast624.
    private const double HeightToBsp = 1d / 16d;
    private const double StepToWorld = 16d;

    // eventsc.c:2843
    private const double SmallestAside = 1d / 32d;
    private const double AsideReach = 2048d;

    // ObjectHitModel results, objectc.c:2652.
    private const int Untested = -1;
    private const int Missed = 0;
    private const int PlaneHit = 1;
    private const int HeadHit = 2;
    private const int Caught = 3;

    private const int NoModel = -1;

    /// <summary>
    /// Where every object around the door stood when this push began; a held slide puts them all
    /// back from here.
    /// </summary>
    private readonly List<(WorldObject Object, Vec3 Place)> _recorded = new();
    /// <summary>
    /// While an object is moved, the door's own model is left out of the clips; it is reset
    /// straight after.
    /// </summary>
    private int _skipModel = NoModel;
    /// <summary>
    /// The door's centre, which Aside throws items away from.
    /// </summary>
    private Vec3 _center;

    /// <summary>
    /// Builds the push logic over the world it files objects into.
    /// </summary>
    /// <param name="world">The grid the push walk reads.</param>
    /// <param name="seams">The tile-map and filing seams.</param>
    /// <param name="movers">
    /// The resolver for an active brush's movement view (resolved per
    /// call so a map switch is picked up lazily).
    /// </param>
    /// <param name="hulls">The hull sizes a device's model is cut from.</param>
    public EntityPushing(
        ObjectWorld world,
        IDoorPushSeams seams,
        Func<BspEntities, BspMover> movers,
        ClipHullSizes hulls)
    {
        this._world = world;
        this._seams = seams;
        this._movers = movers;
        this._hulls = hulls;
    }

    /// <see cref="IEntityPushSeams.Push"/> (eventsc.c:2792).
    public PushOutcome Push(EntityPush push)
    {
        // All per-push state is reset, and places are recorded before anything moves, so Restore
        // never reads a partly pushed grid.
        this._center = push.Center;
        this._recorded.Clear();

        this.Record(push.Center);

        bool stop = false;

        (int col, int row) = ObjectGrid.CellOf(push.Center);
        // The nine cells around the door's cell, skipping any that fall off the 96-cell grid.
        for (int y = row - 1; y <= row + 1; ++y)
        {
            for (int x = col - 1; x <= col + 1; ++x)
            {
                if (y < 0 || x < 0 || y >= EntityPushing.GridCells || x >= EntityPushing.GridCells)
                {
                    continue;
                }

                // re-read per cell (eventsc.c:2886)
                WorldObject? first = this._world.Grid.Head(x, y);

                // marks from an earlier push are cleared first
                for (WorldObject? s = first; s != null; s = s.GridNext)
                {
                    s.CarryMark = null;
                }

                for (WorldObject? k = first; k != null; k = k.GridNext)
                {
                    // The mark set below keeps an object from being handled twice in this cell's
                    // walk.
                    if (k.CarryMark != null)
                    {
                        continue;
                    }

                    // Objects with a model radius below one are never pushed.
                    if (X87.BitsBelow(k.ModelRadius, 1f))
                    {
                        continue;
                    }

                    if ((k.ObjectFlags & EntityPushing.NotPushed) != 0)
                    {
                        continue;
                    }

                    k.CarryMark = k;

                    WorldObject? blocker;
                    if (push.Entity.Type == EntityPushing.Turns)
                    {
                        blocker = this.TurnOne(push, k, ref stop);
                    }
                    else
                    {
                        blocker = this.SlideOne(push, k);
                    }

                    // The first object that cannot be moved ends the walk; cells not yet reached
                    // are left as they are.
                    if (blocker != null)
                    {
                        return EntityPushing.Blocked(blocker, stop);
                    }
                }
            }
        }

        // A caught body that was not push-locked lets the door move, but the door is reported
        // stopped.
        if (!stop)
        {
            return PushOutcome.Clear;
        }

        return PushOutcome.MovesAndStops;
    }

    /// <summary>
    /// eventsc.c:2922, 2982.
    /// </summary>
    private static PushOutcome Blocked(WorldObject blocker, bool stop)
    {
        // Only a body is marked not to be pushed again. A push-locked body holds the door unless
        // an earlier catch in this push already asked it to stop; any other blocker stops it.
        Creature? creature = EntityPushing.Body(blocker);
        if (creature != null)
        {
            creature.AiFlags |= EntityPushing.NotPushed;

            if ((creature.AiFlags & EntityPushing.PushLock) != 0)
            {
                return stop ? PushOutcome.Stopped : PushOutcome.Held;
            }
        }

        return PushOutcome.Stopped;
    }

    private WorldObject? TurnOne(EntityPush push, WorldObject k, ref bool stop)
    {
        // Unused, dead and riding bodies, and objects of other kinds, are not in the door's way.
        if (EntityPushing.Standing(push.Entities, k) is not (Vec3 place, float height))
        {
            return null;
        }

        BspEntity e = push.Entity;

        // the place turned back about the pivot by the transposed turn,
        // eventsc.c:2947-2948
        Vec3 moveCenter = VectorMath.Sum(
            VectorMath.Rotate(VectorMath.Delta(e.Pivot, place), push.Turn.Transposed()),
            e.Pivot);

        // HitModel may move place to where the body meets the model, and the carry below starts
        // from there.
        int direction = this.HitModel(
            push.Entities, e.Model, ref place,
            VectorMath.Delta(place, moveCenter), height, push.Hull,
            e.Type);

        // Untested and missed both leave the object where it is.
        if (direction <= 0)
        {
            return null;
        }

        // A body caught between door and model is marked not to be pushed again and stops the door
        // unless it is push-locked. Any other caught object always stops it.
        if (direction == EntityPushing.Caught)
        {
            Creature? creature = EntityPushing.Body(k);
            if (creature != null)
            {
                creature.AiFlags |= EntityPushing.NotPushed;
                stop |= (creature.AiFlags & EntityPushing.PushLock) == 0;
            }
            else
            {
                stop = true;
            }
        }

        // standing offset from the pivot, carried round with the door
        Vec3 arm = VectorMath.Delta(e.Pivot, place);
        // The arm from the pivot, turned with the door, minus the place gives the move; a point on
        // the pivot gets no move at all.
        Vec3 offset = VectorMath.Rotate(arm, push.Turn);
        Vec3 move = new(
            (float)((double)e.Pivot.X + offset.X - place.X),
            (float)((double)e.Pivot.Y + offset.Y - place.Y),
            (float)((double)e.Pivot.Z + offset.Z - place.Z));

        this._skipModel = e.Model;
        bool turned = this.Turn(k, VectorMath.Scale(move, EntityPushing.WorldScale));
        this._skipModel = EntityPushing.NoModel;

        // A held turn returns the object as the blocker without restoring the others.
        return turned ? null : k;
    }

    private WorldObject? SlideOne(EntityPush push, WorldObject k)
    {
        if (EntityPushing.Standing(push.Entities, k) is not (Vec3 place, float height))
        {
            return null;
        }

        // Only objects inside the swept box can be hit by a slide.
        if (!EntityPushing.InBounds(place, height, push.Min, push.Max))
        {
            return null;
        }

        BspEntity e = push.Entity;
        Vec3 kept = place;

        // eventsc.c:2811-2825: first a downward probe from the feet
        int direction = this.HitModel(
            push.Entities, e.Model, ref place, new Vec3(0, -1f, 0),
            0, push.Hull, e.Type);

        // The feet probe may move place, so it is put back before the next probe.
        place = kept;

        float amount;
        if (direction > 0)
        {
            // Something the model is under rides the whole move: a delta of 2 lifts it 32 world
            // units.
            amount = (float)(push.Delta * EntityPushing.StepToWorld);
        }
        else
        {
            Vec3 pivot = EntityPushing.With(default, e.Axis, push.Delta);
            // Otherwise the probe runs against the move, at full height.
            direction = this.HitModel(
                push.Entities, e.Model, ref place,
                new Vec3(-pivot.X, -pivot.Y, -pivot.Z), height, push.Hull, e.Type);

            if (direction <= 0)
            {
                return null;
            }

            float against = EntityPushing.Get(kept, e.Axis);
            float hit = EntityPushing.Get(place, e.Axis);
            // Only the part of the move past the gap is passed on. Delta 4, with the body at 10
            // and the hit at 7, leaves 1, which is 16 world units.
            double before = push.Delta - ((double)against - hit);

            amount = (float)(before * EntityPushing.StepToWorld);
        }

        this._skipModel = e.Model;
        bool lifted = this.Lift(k, e.Axis, amount);

        // A held slide puts every recorded object back before the door model returns to the clips.
        if (!lifted)
        {
            this.Restore();
        }
        this._skipModel = EntityPushing.NoModel;

        return lifted ? null : k;
    }

    /// <summary>
    /// A body's collision place in BSP units and its height; an item's
    /// place mark with no height (eventsc.c:2827, :2937). Anything else
    /// is left alone.
    /// </summary>
    private static (Vec3 Place, float Height)? Standing(BspEntities bsp, WorldObject k)
    {
        // The kind sits in the tag's top byte. The creature bit is tested first, so it wins over
        // the item bits.
        byte kind = (byte)(k.ObjectTag >> 24);
        if ((kind & EntityPushing.CreatureKind) != 0)
        {
            Creature creature = k.Creature;
            if (creature.InUse == 0
                || creature.DeathState >= EntityPushing.Dying
                || creature.Riding != EntityPushing.NoMount)
            {
                return null;
            }

            // The height is scaled by 1/16 like the place; an item or prop counts as having no
            // height.
            return (EntityPushing.ToBsp(bsp, creature.Position),
                (float)(creature.Height * EntityPushing.HeightToBsp));
        }

        if ((kind & (EntityPushing.ItemKind | EntityPushing.PropKind)) != 0)
        {
            return (EntityPushing.ToBsp(bsp, k.Position), 0f);
        }

        return null;
    }

    /// <summary>
    /// Slides an object along the axis by this much, pushing on
    /// whatever it runs into; false where it is held.
    /// </summary>
    public bool Lift(WorldObject o, int axis, float amount)
    {
        (Creature? creature, Vec3 start, Vec3 offset) = this.Take(o);
        ClipResult clip = this._seams.Clip(
            start,
            EntityPushing.With(start, axis,
                (float)((double)EntityPushing.Get(start, axis) + amount)),
            this._skipModel);

        bool moved;
        // Ending in solid holds a body; only an item is thrown aside instead.
        if (clip.EndsInSolid)
        {
            moved = EntityPushing.IsItem(o) && this.Aside(o, start, offset, axis);
        }
        else if (!this.Fits(creature, clip.End))
        {
            moved = false;
        }
        else
        {
            Vec3 target = VectorMath.Sum(clip.End, offset);
            o.CollisionBase = target;
            this._seams.AddToPushList(o);
            // An item is done once placed; a body goes on to push whatever stops it.
            moved = EntityPushing.IsItem(o) || this.LiftOn(o, axis, amount, target);
        }

        // Take unfiled the object, so it is refiled here whether or not it moved.
        this.Settle(o, creature, offset);
        return moved;
    }

    /// <summary>
    /// Moves the object to its target and lifts on whatever stops it,
    /// by what is left of the amount.
    /// </summary>
    private bool LiftOn(WorldObject o, int axis, float amount, Vec3 target)
    {
        Vec3 from;
        int hit;
        do
        {
            o.CollisionBase = target;
            // from is the start of the move: the target less the amount on the axis.
            from = EntityPushing.With(target, axis,
                (float)((double)EntityPushing.Get(target, axis) - amount));
            // A positive result names the object it stopped on; zero or below means it reached the
            // target.
            hit = this._seams.Stop(o, from);
            if (hit <= 0)
            {
                return true;
            }

            // What is left is the amount less how far it got. With 16 to go, starting from 0 and
            // stopped at 10, 6 is left for the object in the way. If that object moves, the loop
            // tries the target again.
            amount = (float)(amount - ((double)EntityPushing.Get(o.CollisionBase, axis)
                - (double)EntityPushing.Get(from, axis)));
        }
        while (this.Lift(this._world.HitObject(hit), axis, amount));

        return false;
    }

    /// <summary>
    /// An item caught in solid is thrown aside, away from the door's
    /// centre across the axis of the move.
    /// </summary>
    private bool Aside(WorldObject o, Vec3 start, Vec3 offset, int axis)
    {
        // This is the direction from the door's centre with the move's axis zeroed, so the item is
        // thrown across the move.
        Vec3 away = EntityPushing.With(VectorMath.Delta(this._center, start), axis, 0f);
        double length = VectorMath.Magnitude(away);
        // Within 1/32 of the centre there is no direction to throw it, and the item is held.
        if (!X87.Above(length, EntityPushing.SmallestAside))
        {
            return false;
        }

        // A length of 3 gives a reach of 2051. Wherever the clip ends, the item is put there and
        // counts as moved.
        float reach = (float)((float)length + EntityPushing.AsideReach);
        ClipResult clip = this._seams.Clip(
            start,
            VectorMath.Sum(VectorMath.Scale(VectorMath.Normalized(away), reach), start),
            this._skipModel);
        o.CollisionBase = VectorMath.Sum(clip.End, offset);
        return true;
    }

    /// <summary>
    /// Moves an object round with a turning door, pushing on whatever
    /// it runs into; false where it is held.
    /// </summary>
    public bool Turn(WorldObject o, Vec3 move)
    {
        (Creature? creature, Vec3 start, Vec3 offset) = this.Take(o);
        ClipResult clip = this._seams.Clip(start, VectorMath.Sum(start, move), this._skipModel);

        bool moved = false;
        // Turning has no throw aside: ending in solid or not fitting holds bodies and items alike.
        if (!clip.EndsInSolid && this.Fits(creature, clip.End))
        {
            Vec3 target = VectorMath.Sum(clip.End, offset);
            o.CollisionBase = target;
            this._seams.AddToPushList(o);
            moved = EntityPushing.IsItem(o) || this.TurnOn(o, move, target);
        }

        this.Settle(o, creature, offset);
        return moved;
    }

    /// <summary>
    /// Moves the object to its target and turns on whatever stops it,
    /// by what is left of the move.
    /// </summary>
    private bool TurnOn(WorldObject o, Vec3 move, Vec3 target)
    {
        Vec3 from;
        int hit;
        do
        {
            o.CollisionBase = target;
            // from is the target less the move: the start of this move.
            from = VectorMath.Delta(move, target);
            hit = this._seams.Stop(o, from);
            if (hit <= 0)
            {
                return true;
            }

            // The rest of the move is what was not covered before the stop, and the blocking
            // object is turned by that much.
            move = VectorMath.Delta(VectorMath.Delta(from, o.CollisionBase), move);
        }
        while (this.Turn(this._world.HitObject(hit), move));

        return false;
    }

    /// <summary>
    /// Takes an object off the grid: its body, its place and the
    /// offset of its collision base from that place.
    /// </summary>
    private (Creature? Creature, Vec3 Start, Vec3 Offset) Take(WorldObject o)
    {
        Creature? creature = EntityPushing.Body(o);
        // A body's place is its creature position, and anything else's is the object's own. The
        // offset keeps the collision base the same distance from that place.
        Vec3 start = creature?.Position ?? o.Position;
        this._seams.Unfile(o, start);
        return (creature, start, VectorMath.Delta(start, o.CollisionBase));
    }

    /// <summary>
    /// Whether a body stands its full height at this place.
    /// </summary>
    private bool Fits(Creature? creature, Vec3 at)
    {
        // Items always fit; a body needs a clear clip from its feet up its full height.
        if (creature != null)
        {
            Vec3 head = at with { Y = (float)((double)at.Y + creature.Height) };
            return !this._seams.Clip(at, head, this._skipModel).EndsInSolid;
        }

        return true;
    }

    /// <summary>
    /// Puts the object where its collision base ended up and files it.
    /// </summary>
    private void Settle(WorldObject o, Creature? creature, Vec3 offset)
    {
        // The place is the collision base less the offset taken in Take.
        Vec3 place = VectorMath.Delta(offset, o.CollisionBase);
        if (creature != null)
        {
            creature.Position = place;
            this.Refile(o, creature, place);
            return;
        }

        o.Position = place;
        this.Refile(o, null, place);
    }

    private void Refile(WorldObject o, Creature? creature, Vec3 at)
    {
        // Only a non-creature has its flags cut to the low seven bits and is moved on the terrain.
        if (creature == null)
        {
            o.ObjectFlags &= EntityPushing.FlagsKept;
            this._seams.MoveOnTerrain(o, at);
        }

        this._seams.SetBase(o, at);
        this._seams.File(o, at);

        // A mounted body passes the low sixteen bits of its tag to Mount after it is filed.
        if (creature != null && creature.Mount != EntityPushing.NoMount)
        {
            this._seams.Mount((int)o.ObjectTag & 0xFFFF);
        }
    }

    /// <summary>
    /// Remembers where every object around the door stands.
    /// </summary>
    private void Record(Vec3 center)
    {
        (int col, int row) = ObjectGrid.CellOf(center);
        for (int y = row - 1; y <= row + 1; ++y)
        {
            for (int x = col - 1; x <= col + 1; ++x)
            {
                if (y < 0 || x < 0 || y >= EntityPushing.GridCells || x >= EntityPushing.GridCells)
                {
                    continue;
                }

                for (WorldObject? o = this._world.Grid.Head(x, y); o != null; o = o.GridNext)
                {
                    // Bodies are recorded by creature position and others by object position, the
                    // same fields Restore writes.
                    this._recorded.Add((o, EntityPushing.Body(o)?.Position ?? o.Position));
                }
            }
        }
    }

    /// <summary>
    /// Puts every remembered object back where it stood.
    /// </summary>
    private void Restore()
    {
        foreach ((WorldObject o, Vec3 place) in this._recorded)
        {
            Creature? creature = EntityPushing.Body(o);
            // Each object is unfiled from where it is now before the recorded place is set and
            // filed.
            this._seams.Unfile(o, creature != null ? creature.Position : o.Position);
            if (creature != null)
            {
                creature.Position = place;
            }
            else
            {
                o.Position = place;
            }

            this.Refile(o, creature, place);
        }

        // Cleared so that a second Restore in the same push does nothing.
        this._recorded.Clear();
    }

    /// <summary>
    /// Whether a body from its feet to its head lies inside the swept
    /// bounds.
    /// </summary>
    private static bool InBounds(Vec3 place, float height, Vec3 min, Vec3 max)
    {
        // Feet to head is tested against min and max on each axis. Only Y is raised, so on X and Z
        // both ends are the place. Feet at Y 5 with height 3 overlap a box from Y 7 to 9.
        Vec3 top = place with { Y = (float)((double)place.Y + height) };
        for (int axis = 0; axis < 3; ++axis)
        {
            if (!X87.AboveOrEqual(EntityPushing.Get(top, axis), EntityPushing.Get(min, axis))
                || !X87.BelowOrEqual(EntityPushing.Get(place, axis), EntityPushing.Get(max, axis)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Where the model's move hits the body (objectc.c:3237): at the
    /// feet, at the head, or with the body caught between; none, or
    /// untested.
    /// </summary>
    private int HitModel(
        BspEntities bsp, int model, ref Vec3 point, Vec3 move,
        float height, int hull, int type)
    {
        BspMover mover = this._movers(bsp);

        Vec3 start = point;
        Vec3 end = VectorMath.Sum(start, move);
        Vec3 footEnd = end;

        // the feet first; a turning door is always asked
        Vec3 new0;
        // For a slide, a padded move box that misses the model skips the feet trace.
        if (type == EntityPushing.Turns
            || BspMover.ModelInBox(
                mover.Models[model],
                BspMover.MoveBox(start, end, this._hulls.MovePadding),
                this._hulls[hull]))
        {
            int first = mover.HitModel(model, hull, start, end, out new0,
                null, HullStop.Solid);

            // Untested from any trace is passed straight up.
            if (first == EntityPushing.Untested)
            {
                return EntityPushing.Untested;
            }

            if (first >= 0)
            {
                // point becomes where the feet trace meets the plane.
                point = mover.PlaneHit(model, mover.Hull.Planes[first],
                    start, end, out _);

                return EntityPushing.PlaneHit;
            }
        }

        // The head trace starts at the feet raised by the height; a height of zero repeats the
        // feet trace.
        new0 = point with { Y = (float)((double)point.Y + (double)height) };
        start = new0;
        end = VectorMath.Sum(start, move);

        if (type != EntityPushing.Turns
            && !BspMover.ModelInBox(
                mover.Models[model],
                BspMover.MoveBox(start, end, this._hulls.MovePadding),
                this._hulls[hull]))
        {
            return EntityPushing.Missed;
        }

        int direction = mover.HitModel(model, hull, start, end,
            out new0, null, HullStop.Solid);

        if (direction == EntityPushing.Untested)
        {
            return EntityPushing.Untested;
        }

        if (direction >= 0)
        {
            Vec3 hit = mover.PlaneHit(model, mover.Hull.Planes[direction],
                start, end, out _);
            // The hit is lowered by the height, so point stays at the feet.
            point = hit with { Y = (float)((double)hit.Y - (double)  height) };

            return EntityPushing.HeadHit;
        }

        // Only a turning door tests for a catch.
        if (type != EntityPushing.Turns)
        {
            return EntityPushing.Missed;
        }

        // A vertical trace at the move's end, from feet to head; a hit there means the body is
        // caught, not just touched.
        Vec3 up = footEnd with { Y = (float)((double)footEnd.Y + (double)height) };

        direction = mover.HitModel(model, hull, footEnd, up, out new0,
            null, HullStop.Solid);

        if (direction < 0)
        {
            return EntityPushing.Missed;
        }

        return EntityPushing.Caught;
    }

    private static Creature? Body(WorldObject o) =>
        (o.ObjectTag >> 24 & EntityPushing.CreatureKind) != 0 ? o.Creature : null;

    private static bool IsItem(WorldObject o) =>
        (o.ObjectTag >> 24 & EntityPushing.ItemKind) != 0;

    /// <summary>
    /// BSP units are world units less the map origin, over sixteen: origin 0 and X 32 give 2.
    /// </summary>
    private static Vec3 ToBsp(BspEntities bsp, Vec3 p) =>
        VectorMath.Scale(VectorMath.Delta(bsp.Origin, p), EntityPushing.BspScale);

    private static float Get(Vec3 v, int axis) => axis switch
    {
        0 => v.X,
        1 => v.Y,
        _ => v.Z,
    };

    private static Vec3 With(Vec3 v, int axis, float value) => axis switch
    {
        0 => v with { X = value },
        1 => v with { Y = value },
        _ => v with { Z = value },
    };
}
