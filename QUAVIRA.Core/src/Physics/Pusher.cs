namespace QUAVIRA.Core.Physics;

using QUAVIRA.Core.Collision;
using QUAVIRA.Core.World;

/// <summary>Shoves objects, and the props stacked on them, out of a mover's way.</summary>
public sealed class Pusher
{
    private readonly ObjectWorld world;
    private readonly IWorldSeams seams;

    /// Most objects gathered into one stack.
    private const int MaxStack = 64;

    /// Most stacked items one push may gather.
    private const int MaxStackItems = 128;

    /// Objects a move may be hindered by.
    private const int MaxHits = 16;

    private const int MaxRounds = 16;

    /// Heaviest weight a pusher brings to bear.
    private const float MassCap = 200f;

    /// Lowest share of the combined weight worth pushing for.
    private const double SmallestShare = 0.2;

    /// Smallest push passed on.
    private const double SmallestPush = 0.65;

    /// Smallest movement worth pursuing.
    private const double SmallestMove = 0.64;

    /// Rise below which a stack is carried flat.
    private const double SmallestLift = 0.3125;

    /// <summary>
    /// Vertical reach above and below an object's top within which a prop counts as stacked on it.
    /// </summary>
    private const double StackReach = 2.0;

    /// <summary>
    /// Mode handed to MoveFromPush when a carried stack item is moved.
    /// </summary>
    private const byte StackMoveMode = 25;

    private const byte HoldsAStack = 64;

    /// ObjectFlags bits kept when an object is placed.
    private const byte FlagsKept = 127;

    /// <summary>
    /// Set on stack items when the stack was carried upward.
    /// </summary>
    private const byte Lifted = 16;
    /// <summary>
    /// An object with this flag is not shoved by a pusher landing on it or hitting it from below.
    /// </summary>
    private const byte NotPushedFromAbove = 8;

    public Pusher(ObjectWorld world, IWorldSeams seams)
    {
        this.world = world;
        this.seams = seams;
    }

    /// <summary>
    /// Pushes <paramref name="moving"/> along <paramref name="by"/>, shoving whatever is in
    /// its way.
    /// </summary>
    public int Push(WorldObject moving, Vec3 by, WorldMover mover)
    {
        // A fresh round per call, so the stack item count and the chain of pushed objects never
        // carry over between pushes.
        var round = new Round();
        return PushOne(moving, by, mover, round);
    }

    /// <summary>
    /// Takes the object out of the grid, moves it, shoves whatever blocks it, then settles it.
    /// Returns 1 only when the move ended with nothing in the way; an object that is neither
    /// creature nor prop returns 0 untouched.
    /// </summary>
    private int PushOne(WorldObject o, Vec3 move, WorldMover mover, Round round)
    {
        var grid = world.Grid;
        var creature = new ObjectRef(o.ObjectTag).IsCreature ? o.Creature : null;
        var slot = new ObjectRef(o.ObjectTag).Index;

        List<WorldObject>? stack = null;
        bool holds = false;

        Vec3 start;
        if (creature != null)
        {
            // The object stays out of the grid until Settle puts it back, apart from the moments
            // PushThrough adds it while shoving another.
            grid.Remove(o, creature.Position);
            start = creature.Position;
        }
        else if (new ObjectRef(o.ObjectTag).IsProp)
        {
            // Stacked props leave the grid too; Settle places them again.
            stack = Stack(o, round);
            holds = true;
            foreach (var piled in stack ?? [])
                grid.Remove(piled, piled.Position);
            if (stack != null) o.ObjectFlags |= HoldsAStack;
            grid.Remove(o, o.Position);
            start = o.Position;
        }
        else return 0;

        // Base-to-position offset, held fixed so the position can be rebuilt from the collision
        // base after every move.
        var offset = VectorMath.Delta(start, o.CollisionBase);
        int result = 0;
        bool stopped = false;
        Vec3 tried = default;

        Vec3 placed = o.CollisionBase;
        // An object already in the chain is not moved again, which ends loops where objects shove
        // each other; it is still settled.
        if (Joins(round, o))
        {
            var wanted = VectorMath.Sum(start, move);
            var clipped = seams.Clip(start, wanted, true, 0f, mover.ClipOptionsNow);
            wanted = clipped.End;
            var actual = VectorMath.Delta(start, wanted);

            // A creature also needs head room above the spot it would reach.
            bool ceiling = false;
            if (creature != null)
            {
                var ceilingTop = new Vec3(
                    wanted.X,
                    (float)((double)wanted.Y + creature.Height),
                    wanted.Z);
                var ceilingResult = seams.Clip(wanted, ceilingTop,
                    slides: false, stepUp: 0f,
                    mover.ClipOptionsNow);
                ceiling = (ceilingResult.Returned & 4) != 0;
            }

            // With no head room the base is never changed, so Settle puts the object back at its
            // start with result 0.
            if (!ceiling)
            {
                placed = VectorMath.Sum(wanted, offset);
                o.CollisionBase = placed;
                // Only props enter the mover's push list here, since only they set holds.
                if (holds)
                    AddToPushList(mover, o);

                (int result, bool stopped, Vec3 tried) pushed = PushThrough(o, creature, slot, holds,
                    offset, placed, actual, mover, round);
                result = pushed.result;
                stopped = pushed.stopped;
                tried = pushed.tried;
            }
        }

        // Runs on every path, so every object taken out of the grid goes back in.
        return Settle(o, creature, slot, stack, holds, offset, stopped, tried, result, mover);
    }

    /// <summary>
    /// Adds the object to the round's chain of pushed objects. An object already in the
    /// chain cuts it back to itself and does not join again.
    /// </summary>
    private static bool Joins(Round round, WorldObject o)
    {
        var placed = round.Pushed.IndexOf(o);
        if (placed >= 0) { round.Pushed.RemoveRange(placed + 1, round.Pushed.Count - placed - 1); return false; }
        round.Pushed.Add(o);
        return true;
    }

    /// <summary>Moves the object on, pushing each thing that stops it in turn.</summary>
    private (int Result, bool placed, Vec3 tried) PushThrough(
        WorldObject o, Creature? creature, int slot, bool isProp,
        Vec3 offset, Vec3 placed, Vec3 left, WorldMover mover, Round round)
    {
        var grid = world.Grid;
        // Zero marks an empty slot; only positive hit results are ever noted.
        var hits = new int[MaxHits];
        int count = 0;

        while (true)
        {
            o.CollisionBase = placed;
            var tried = VectorMath.Delta(left, placed);
            var hit = seams.Stop(o, tried, onTile: o.TileX >= 0);

            // Once the remaining movement falls under SmallestMove, the object is settled back at
            // tried.
            if (!X87.AboveOrEqual(VectorMath.Magnitude(left), SmallestMove))
                return (0, true, tried);

            if (hit.Result <= 0) return (1, false, tried);

            // Hitting the same object twice, or filling the table, ends the push.
            if (!NoteHit(hits, hit.Result))
                return (0, true, tried);

            // What is left of the movement after the part Stop allowed.
            left = VectorMath.Delta(VectorMath.Delta(tried, o.CollisionBase), left);

            var other = world.HitObject(hit.Result);

            // A prop does not push a prop that floats in liquid.
            var otherRef = ObjectRef.Of(hit.Result);
            if (!otherRef.IsCreature && otherRef.IsProp && isProp && (other.State & PhysicsState.InLiquid) != 0)
                return (0, false, tried);

            // With no share the object stays where it was stopped.
            var share = Share(o, other, left, hit);
            if (share == null) return (0, false, tried);
            var next = share.Value;

            if (creature != null)
            {
                creature.Position = VectorMath.Delta(offset, o.CollisionBase);
                o.SetCollisionBase(creature.Position);
            }
            else
            {
                o.Position = VectorMath.Delta(offset, o.CollisionBase);
                o.ObjectFlags &= FlagsKept;
                seams.MoveOnTerrain(o, o.Position);
                o.SetCollisionBase(o.Position);
            }
            // The pusher goes into the grid at the spot it reached while the other object is
            // shoved, so that object can collide with it, and leaves the grid again afterwards.
            var at = creature != null ? creature.Position : o.Position;
            grid.Add(o, at);

            if (creature != null && creature.Mount != -1)
                seams.Mount(slot, creature.Mount);
            var pushed = PushOne(other, next, mover, round);
            grid.Remove(o, at);
            // If the other object did not move, stop; otherwise try the remaining movement again.
            if (pushed == 0)
                return (0, false, tried);

            if (++count >= MaxHits)
                return (0, false, tried);
        }
    }

    /// <summary>
    /// Records a hit in the table. False when the hit was already there or the table is full.
    /// </summary>
    private static bool NoteHit(int[] hits, int hit)
    {
        // The first slot is checked here because the loop compares only after stepping on;
        // stepping on first also keeps the index inside the table.
        if (hits[0] == hit) return false;

        int i = 0;
        while (hits[i] != 0)
        {
            if (++i >= MaxHits) return false;
            if (hits[i] == hit) return false;
        }
        hits[i] = hit;
        return true;
    }

    /// <summary>How far the pusher moves the other object, or null when it does not.</summary>
    private Vec3? Share(WorldObject o, WorldObject other, Vec3 left, ObjectHit hit)
    {
        float held = world.WeightOf(o);
        // A pusher counts as at most MassCap. Held 200 against weight 50 gives share 0.8; with 2.0
        // left, the push is 1.6. Held 40 against 200 gives 0.167, under SmallestShare, so nothing
        // is pushed.
        if (X87.BitsAbove(held, MassCap)) held = MassCap;
        float weight = world.WeightOf(other);
        if (weight == 0f) return null;

        bool resting = hit.LandedOnTop || hit.HitFromBelow;
        if (resting && (other.ObjectFlags & NotPushedFromAbove) != 0) return null;

        double share = held / ((double)held + weight);

        if (!X87.AboveOrEqual(share, SmallestShare)) return null;

        double result = (double)(float)share * (double)(float)VectorMath.Magnitude(left);
        if (!X87.Above(result, SmallestPush)) return null;

        // A side hit pushes along the flattened line between the two bases; a hit from above or
        // below pushes straight down when the other base is lower, else straight up.
        var offset = VectorMath.Delta(o.CollisionBase, other.CollisionBase);

        Vec3 toward;
        if (!resting)
        {
            offset.Y = 0;
            toward = VectorMath.Normalized(offset);
        }
        else
            toward = new Vec3(0, X87.Above(0d, offset.Y) ? -1f : 1f, 0);

        var moved = VectorMath.Scale(toward, (float)result);
        if (!X87.AboveOrEqual(VectorMath.Magnitude(moved), SmallestMove))
            return null;

        return moved;
    }

    /// <summary>
    /// Puts the object down where the push left it and carries its stack along.
    /// </summary>
    private int Settle(
        WorldObject o, Creature? creature, int slot, List<WorldObject>? stack, bool isProp,
        Vec3 offset, bool placed, Vec3 tried, int result, WorldMover mover)
    {
        var grid = world.Grid;
        // A stopped push goes back to the base in tried; otherwise the object stays at its current
        // base.
        var position = VectorMath.Delta(
            offset, placed ? tried : o.CollisionBase);

        if (creature != null)
        {
            creature.Position = position;
            o.SetCollisionBase(creature.Position);
            grid.Add(o, creature.Position);
            if (creature.Mount != -1)
                seams.Mount(slot, creature.Mount);
            return result;
        }

        o.Position = position;

        var carry = default(Vec3);
        bool rising = false;

        // A stack only travels when its prop actually moved.
        if (stack != null && isProp && !placed)
        {
            carry = VectorMath.Delta(tried, o.CollisionBase);
            // A rise over SmallestLift lifts or lowers the whole stack first, but only if every
            // item has room; otherwise the prop goes back to tried and the stack stays. A rise of
            // 0.25 is dropped and the stack is carried flat.
            if (X87.Above(X87.Abs(carry.Y), SmallestLift))
            {
                rising = X87.Below(0, carry.Y);
                // All stops at the first item without room.
                var all = stack.All(item => StackUpDown(item, carry.Y, mover));

                if (all)
                {
                    foreach (var item in stack)
                    {
                        item.Position = item.Position with
                        {
                            Y = item.Position.Y + carry.Y
                        };
                        item.CollisionBase = item.CollisionBase with
                        {
                            Y = item.CollisionBase.Y + carry.Y
                        };
                    }
                    // The vertical part is done, so the items below are carried only sideways.
                    carry = carry with { Y = 0 };
                }
                else
                {
                    o.Position = VectorMath.Delta(offset, tried);
                    placed = true;
                }
            }
            else carry = carry with { Y = 0 };
        }

        // Stack items are placed before their root.
        foreach (var item in stack ?? [])
            Place(item);
        Place(o);

        if (stack != null && isProp && !placed)
        {
            foreach (var item in stack)
            {
                if (rising) item.ObjectFlags |= Lifted;
                // Each item is given the distance the previous one actually moved, so none goes
                // farther than the item before it.
                carry = MoveStackItem(item, carry, mover);
            }
        }

        return result;
    }

    /// <summary>
    /// Masks the flags, rests the object on the terrain, syncs its base to its position and returns
    /// it to the grid.
    /// </summary>
    private void Place(WorldObject o)
    {
        o.ObjectFlags &= FlagsKept;
        seams.MoveOnTerrain(o, o.Position);
        o.SetCollisionBase(o.Position);
        world.Grid.Add(o, o.Position);
    }

    /// <summary>Raises the object by the amount, then lowers it back; true if nothing stopped it.</summary>
    private bool StackUpDown(WorldObject o, float amount, WorldMover mover)
    {
        // A negative amount lowers the item instead.
        var up = o.Position with { Y = (float)((double)o.Position.Y + amount) };
        var raised = seams.Clip(
            o.Position, up, true, 0f,
            mover.ClipOptionsNow);
        // The same Returned check as the creature head-room test.
        if ((raised.Returned & 4) != 0) return false;

        var original = o.CollisionBase;
        o.CollisionBase = original with { Y = (float)((double)original.Y + amount) };
        // Tests the move back from the shifted base; the base is restored whatever the result.
        var low = seams.Stop(o, original, onTile: o.TileX >= 0);
        o.CollisionBase = original;

        return low.Result <= 0;
    }

    /// <summary>Moves a stacked item from its own position and returns how far it got.</summary>
    private Vec3 MoveStackItem(WorldObject o, Vec3 move, WorldMover mover)
    {
        var start = o.Position;
        // MoveFromPush may change the position, so the return value is what the item really moved.
        o.Position = VectorMath.Sum(move, start);

        seams.MoveFromPush(
            new MoveRequest
            {
                Object = o,
                OldPosition = start,
                Mode = StackMoveMode
            },
            mover);

        AddToPushList(mover, o);
        return VectorMath.Delta(start, o.Position);
    }

    private static void AddToPushList(WorldMover mover, WorldObject o)
    {
        if (!mover.PushList.Contains(o))
            mover.PushList.Add(o);
    }

    /// <summary>The root and every prop stacked with it.</summary>
    public List<WorldObject> StackOf(WorldObject root)
    {
        // The root is always the first entry.
        var found = new List<WorldObject>();
        StackOn(root, NearProps(root), found);
        return found;
    }

    /// <summary>The props stacked with the object, without the object itself; null if none.</summary>
    private List<WorldObject>? Stack(WorldObject o, Round round)
    {
        var near = NearProps(o);
        var found = new List<WorldObject>();
        StackOn(o, near, found);

        // A single entry is only the object itself, so there is no stack.
        if (found.Count <= 1) return null;
        // Items are counted across the whole round, roots excluded; reaching MaxStackItems throws.
        round.StackItems += found.Count - 1;
        if (round.StackItems >= MaxStackItems)
            throw new InvalidOperationException("NewStackItem: Items > MAX_STACK_ITEM");

        return found.GetRange(1, found.Count - 1);
    }

    /// <summary>
    /// Props with mass and a radius of at least one in the object's grid cell and the
    /// eight around it.
    /// </summary>
    private List<WorldObject> NearProps(WorldObject o)
    {
        var near = new List<WorldObject>();
        var (cellX, cellY) = ObjectGrid.CellOf(o.CollisionBase);

        for (int y = cellY - 1; y <= cellY + 1; y++)
        for (int x = cellX - 1; x <= cellX + 1; x++)
        {
            // The grid is 96 cells a side; the unsigned compare also rejects negative cells.
            if ((uint)y >= 96u || (uint)x >= 96u) continue;
            for (var link = world.Grid.Head(x, y); link != null; link = link.GridNext)
            {
                if (ReferenceEquals(link, o)) continue;
                // Only props with mass above zero and a radius of at least one can be stacked.
                if (new ObjectRef(link.ObjectTag).IsProp && X87.Below(0d, link.PropMass) && !X87.BitsBelow(link.ModelRadius, 1f))
                    near.Insert(0, link);
            }
        }

        return near;
    }

    /// <summary>Gathers, depth first, every nearby prop that rests within reach of the object.</summary>
    private static void StackOn(WorldObject o, List<WorldObject> near, List<WorldObject> found)
    {
        found.Add(o);

        var centre = o.CollisionBase;
        float radius = o.ModelRadius;
        double top = (double)centre.Y + o.ModelLift;

        // Search box: the object's radius sideways and StackReach around its top, lower bounds
        // inclusive, upper exclusive. With centre Y 10 and lift 3, the Y window is 11 up to 15.
        var min = new Vec3(
            (float)((double)centre.X - radius), (float)(top - StackReach), (float)((double)centre.Z - radius));
        var max = new Vec3(
            (float)((double)centre.X + radius), (float)(top + StackReach), (float)((double)centre.Z + radius));

        int i = 0;
        while (i < near.Count)
        {
            var position = near[i].Position;
            bool inside =
                X87.AboveOrEqual(position.X, min.X) && X87.Below(position.X, max.X) &&
                X87.AboveOrEqual(position.Y, min.Y) && X87.Below(position.Y, max.Y) &&
                X87.AboveOrEqual(position.Z, min.Z) && X87.Below(position.Z, max.Z);

            if (!inside) { i++; continue; }

            var prop = near[i];
            // Each prop is taken out of near so it is gathered at most once; the scan restarts
            // after a recursion because near has changed.
            near.RemoveAt(i);

            // Once MaxStack objects are found, props in reach are still removed but not gathered.
            if (found.Count < MaxStack)
            {
                StackOn(prop, near, found);
                i = 0;
            }
        }
    }

    /// <summary>The working set shared by every object one push shoves.</summary>
    private sealed class Round
    {
        /// <summary>
        /// Stack items gathered so far in this push, roots excluded.
        /// </summary>
        public int StackItems;
        /// <summary>
        /// The chain of objects being pushed, oldest first.
        /// </summary>
        public readonly List<WorldObject> Pushed = [];
    }
}
