using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Missiles;

/// <summary>
/// The level-object sweep for a moving creature or missile. Returns zero
/// when nothing is met, -1 for a wall, or the hit object's model tag; a
/// solid that turned the path pulls the end to the fraction.
/// </summary>
/// <param name="table">The creature table.</param>
/// <param name="world">The object world.</param>
/// <param name="collider">The object collider.</param>
public sealed class LevelObjectSweep(CreatureTable table, ObjectWorld world, ObjectCollider collider)
{
    /// <summary>
    /// The flag that lets the sweep pass through props.
    /// </summary>
    public const int PassProps = 0x10;

    /// <summary>
    /// This is 1/√2, so a square of half side radius × 0.7071 has its corners on the radius. A
    /// radius of 100 gives a half side of 70.7.
    /// </summary>
    private const double BoxShare = 0.7071067812;
    /// <summary>
    /// Shooter and target must be more than 2048 apart before the start is moved clear.
    /// </summary>
    private const float FarShot = 2048;
    private const double ShooterShare = 0.33;
    /// <summary>
    /// Axis moves of 0.5 or less are dropped.
    /// </summary>
    private const double SmallestStep = 0.5;
    private const double AimHeight = 0.75;
    /// <summary>
    /// Reach shares of the model radius for other creatures, for the sweep's own target, and for
    /// any other object.
    /// </summary>
    private const float OtherCreature = 0.33f;
    private const float OwnTarget = 1.7f;
    private const float AnyObject = 1;
    /// <summary>
    /// The object grid is 96 by 96 cells.
    /// </summary>
    private const int GridCells = 96;
    private const int MovesThroughCreatures = 0x200000;

    private readonly ObjectHull _hull = new();

    /// <summary>
    /// Sweeps the path.
    /// </summary>
    /// <param name="from">The start.</param>
    /// <param name="to">The end.</param>
    /// <param name="reach">The box reach share of its model radius.</param>
    /// <param name="lift">The half height of the box.</param>
    /// <param name="walls">True to take solid walls too.</param>
    /// <param name="shooter">The shooter's creature slot or -1.</param>
    /// <param name="target">The target's creature slot or -1.</param>
    /// <param name="how">Pass-through flags.</param>
    /// <returns>Zero, -1 for a wall, or the model tag of the object hit.</returns>
    public int Sweep(Vec3 from, ref Vec3 to, float reach, float lift, bool walls,
        int shooter, int target, int how)
    {
        // A dead shooter counts as none.
        if (shooter >= 0 && table[shooter].InUse == 0)
        {
            shooter = -1;
        }
        // A live target whose box already holds the start is met at once, and to is left
        // unchanged.
        if (target != -1)
        {
            if (table[target].InUse == 0)
            {
                target = -1;
            }
            else if (InsideBox(from, world.CreatureObjects[target]))
            {
                return (int)world.CreatureObjects[target].ObjectTag;
            }
        }

        //  a target far away: jump clear of the shooter
        if (target != -1 && shooter >= 0 && !ClearOfShooter(ref from, to, shooter, target))
        {
            return 0;
        }

        Vec3 move = VectorMath.Delta(from, to);
        move = new Vec3(Count(move.X), Count(move.Y), Count(move.Z));
        if (move.X == 0 && move.Y == 0 && move.Z == 0)
        {
            return 0;
        }
        // to is rebuilt from the counted move, so any dropped axis stays at the start value.
        to = VectorMath.Sum(from, move);
        float nearest = (float)VectorMath.LengthSquared(move);
        if (!X87.Below(0, nearest))
        {
            return 0;
        }

        float side = (float)(reach * BoxShare);
        HullBox box = new(new Vec3(-side, -lift, -side), new Vec3(side, lift, side));

        //  the path's box widened by its world-space pads
        HullBox pads = collider.MoveBox(from, to, box);

        int wallPlane = 0;
        // The wall search runs first and lowers nearest, so only objects nearer than the wall can
        // be picked.
        ObjectCollider.WallHit? wall = walls ? collider.NearestWall(from, to, pads, box, ref nearest, out wallPlane) : null;

        //  then the objects on the grid
        (WorldObject? picked, int pickedPlane) = NearestObject(from, to, pads, box, shooter, target, how, ref nearest);
        // A picked object is nearer than any wall, so it wins.
        if (picked is not null)
        {
            return Met(picked, pickedPlane, from, ref to, target, box);
        }

        if (wall is not { } hit)
        {
            return 0;
        }
        bool cornered = _hull.FromWall(hit.Corner, hit.Flags, box);
        // The fraction is taken before box normals replace the hull's normals.
        float used = ObjectCollider.Fraction(_hull, from, to, wallPlane);
        if (cornered)
        {
            _hull.UseBoxNormals();
        }
        // The end is pulled back along the path, and -1 marks a wall.
        to = ObjectCollider.Along(from, to, used);
        return -1;
    }

    /// <summary>
    /// Counts the path to zero when it would stall.
    /// </summary>
    /// <param name="value">A delta axis.</param>
    /// <returns>The value, or zero.</returns>
    private static float Count(float value) => X87.Above(X87.Abs(value), SmallestStep) ? value : 0;

    /// <summary>
    /// Jumps the start clear of its shooter when the target is far away.
    /// </summary>
    /// <param name="from">The start, possibly moved.</param>
    /// <param name="to">The end.</param>
    /// <param name="shooter">The shooter slot.</param>
    /// <param name="target">The target slot.</param>
    /// <returns>False when the step out runs into the shooter.</returns>
    private bool ClearOfShooter(ref Vec3 from, Vec3 to, int shooter, int target)
    {
        Vec3 spot = table[shooter].Position;
        Vec3 goal = table[target].Position;
        double between = VectorMath.Magnitude(VectorMath.Delta(spot, goal));
        // Example: shooter and target 3000 apart give a clear distance of 990.
        if (!X87.Above(between, FarShot))
        {
            return true;
        }
        double clear = (float)between * ShooterShare;
        // A start that is already that far from the shooter is kept.
        if (X87.AboveOrEqual(VectorMath.Magnitude(VectorMath.Delta(from, spot)), clear))
        {
            return true;
        }
        if (!X87.AboveOrEqual(VectorMath.Magnitude(VectorMath.Delta(from, to)), clear))
        {
            return false;
        }
        // The start jumps along the shooter-to-target line, not along the path.
        Vec3 aim = VectorMath.Normalized(VectorMath.Delta(spot, goal));
        from = VectorMath.Sum(from, VectorMath.Scale(aim, (float)clear));
        return true;
    }

    /// <summary>
    /// Probes the object part of the sweep.
    /// </summary>
    /// <param name="from">The start.</param>
    /// <param name="to">The end.</param>
    /// <param name="box">The missile box.</param>
    /// <param name="pads">The reach pads.</param>
    /// <param name="shooter">The shooter slot.</param>
    /// <param name="target">The target slot.</param>
    /// <param name="how">Pass-through flags.</param>
    /// <param name="nearest">The wall bound, lowered in place.</param>
    /// <returns>The object and its crossed plane, or null.</returns>
    private (WorldObject? Object, int Plane) NearestObject(Vec3 from, Vec3 to, HullBox box,
        HullBox pads, int shooter, int target, int how, ref float nearest)
    {
        (int fromX, int fromY) = ObjectGrid.CellOf(from);
        (int toX, int toY) = ObjectGrid.CellOf(to);
        // The second value from CellOf is the Z row.
        int lowZ = Math.Min(fromY, toY);
        int highZ = Math.Max(fromY, toY);
        int lowX = Math.Min(fromX, toX);
        int highX = Math.Max(fromX, toX);

        WorldObject? picked = null;
        int pickedPlane = -1;
        // One cell of margin on each side. The unsigned compare also drops negative cells.
        for (int z = lowZ - 1; z <= highZ + 1; z++)
        {
            if ((uint)z >= GridCells)
            {
                continue;
            }
            for (int x = lowX - 1; x <= highX + 1; x++)
            {
                if ((uint)x >= GridCells)
                {
                    continue;
                }
                for (WorldObject? o = world.Grid.Head(x, z); o is not null; o = o.GridNext)
                {
                    // Items never block.
                    if (new ObjectRef(o.ObjectTag).IsItem)
                    {
                        continue;
                    }
                    if (PassesThrough(o, shooter, target, how))
                    {
                        continue;
                    }
                    if (!InBox(box, o, pads, Reach(o, target)))
                    {
                        continue;
                    }

                    _hull.FromObject(o, pads);
                    float used = _hull.HitDistance(from, to, out int plane);
                    // Negative distances and distances not nearer than the best so far are
                    // skipped. On a tie the first one found stays.
                    if (X87.Above(0, used) || !X87.Below(used, nearest))
                    {
                        continue;
                    }
                    nearest = used;
                    picked = o;
                    pickedPlane = plane;
                }
            }
        }
        return (picked, pickedPlane);
    }

    /// <summary>
    /// True for picked objects the sweep ignores.
    /// </summary>
    /// <param name="o">The object.</param>
    /// <param name="shooter">The shooter slot.</param>
    /// <param name="target">The target slot.</param>
    /// <param name="how">Pass-through flags.</param>
    /// <returns>True to skip.</returns>
    private bool PassesThrough(WorldObject o, int shooter, int target, int how)
    {
        bool thrusts = (how & PassProps) != 0 && new ObjectRef(o.ObjectTag).IsProp;
        // Turning objects and objects whose radius falls below 1 are always passed.
        if (o.HasTurningObject || X87.BitsBelow(o.ModelRadius, AnyObject))
        {
            return true;
        }
        // Non-creatures block unless PassProps is set and they are props.
        if (!new ObjectRef(o.ObjectTag).IsCreature)
        {
            return thrusts;
        }

        int at = o.Slot;
        if (at == target)
        {
            return thrusts;
        }
        Creature other = table[at];
        // Other creatures are passed when their slot is empty, their death state is 3 or more,
        // they carry the move-through flag, they ride, or they are the shooter.
        return thrusts || other.InUse == 0 || other.DeathState >= 3
            || (other.AiFlags & MovesThroughCreatures) != 0
            || other.Riding != -1 || at == shooter;
    }

    /// <summary>
    /// The creature reach a picked object takes: the target's own near
    /// anyone, other creatures little.
    /// </summary>
    /// <param name="o">The object.</param>
    /// <param name="target">The target slot.</param>
    /// <returns>The reach share.</returns>
    private static float Reach(WorldObject o, int target)
    {
        if (!new ObjectRef(o.ObjectTag).IsCreature || target == -1)
        {
            return AnyObject;
        }
        // Example: a radius of 60 gives a half side of about 72.1 for the target and 14.0 for
        // others.
        return o.Slot == target ? OwnTarget : OtherCreature;
    }

    /// <summary>
    /// True when an object's reach box crosses the missile box.
    /// </summary>
    /// <param name="box">The missile box.</param>
    /// <param name="o">The object.</param>
    /// <param name="pads">The reach pads.</param>
    /// <param name="reach">The creature reach.</param>
    /// <returns>True on any overlap.</returns>
    private static bool InBox(HullBox box, WorldObject o, HullBox pads, float reach)
    {
        Vec3 spot = o.CollisionBase;
        // The horizontal half side is reach × radius × 0.7071, and the vertical half height is
        // ModelLift.
        double side = reach * (double)o.ModelRadius * BoxShare;
        Vec3 lower = new((float)(spot.X - side), (float)((double)spot.Y - o.ModelLift), (float)(spot.Z - side));
        Vec3 upper = new((float)(spot.X + side), (float)((double)spot.Y + o.ModelLift), (float)(spot.Z + side));
        lower = VectorMath.Sum(lower, pads.Mins);
        upper = VectorMath.Sum(upper, pads.Maxs);
        // Overlap is needed on all three axes, and touching counts.
        return Reaches(lower.X, upper.X, box.Mins.X, box.Maxs.X)
            && Reaches(lower.Y, upper.Y, box.Mins.Y, box.Maxs.Y)
            && Reaches(lower.Z, upper.Z, box.Mins.Z, box.Maxs.Z);
    }

    /// <summary>
    /// High reaches low.
    /// </summary>
    /// <param name="low">The box low.</param>
    /// <param name="high">The box high.</param>
    /// <param name="boxMin">The missile low.</param>
    /// <param name="boxMax">The missile high.</param>
    /// <returns>True on overlap.</returns>
    private static bool Reaches(float low, float high, float boxMin, float boxMax) =>
        X87.AboveOrEqual(high, boxMin) && X87.BelowOrEqual(low, boxMax);

    /// <summary>
    /// The plain-box containment test the shot's start runs against a
    /// creature's object.
    /// </summary>
    /// <param name="at">The point.</param>
    /// <param name="o">The object.</param>
    /// <returns>True when inside.</returns>
    private static bool InsideBox(Vec3 at, WorldObject o)
    {
        Vec3 spot = o.CollisionBase;
        // This uses the full radius and no pads, and the bounds are inclusive.
        double side = o.ModelRadius * BoxShare;
        Vec3 lower = new((float)(spot.X - side), (float)((double)spot.Y - o.ModelLift), (float)(spot.Z - side));
        Vec3 upper = new((float)(spot.X + side), (float)((double)spot.Y + o.ModelLift), (float)(spot.Z + side));
        return Within(at.X, lower.X, upper.X) && Within(at.Y, lower.Y, upper.Y)
            && Within(at.Z, lower.Z, upper.Z);
    }

    /// <summary>
    /// Coordinate containment.
    /// </summary>
    /// <param name="v">The value.</param>
    /// <param name="low">The low bound.</param>
    /// <param name="high">The high bound.</param>
    /// <returns>True when inside.</returns>
    private static bool Within(float v, float low, float high) =>
        X87.BelowOrEqual(v, high) && X87.AboveOrEqual(v, low);

    /// <summary>
    /// Aims at a met object: the target's own centre above its feet, any
    /// other object its hull fraction.
    /// </summary>
    /// <param name="hit">The object.</param>
    /// <param name="plane">The crossed plane.</param>
    /// <param name="from">The start.</param>
    /// <param name="to">The end, rewritten.</param>
    /// <param name="target">The target slot.</param>
    /// <param name="pads">The reach pads.</param>
    /// <returns>The hit object's model tag.</returns>
    private int Met(WorldObject hit, int plane, Vec3 from, ref Vec3 to, int target, HullBox pads)
    {
        if (new ObjectRef(hit.ObjectTag).IsCreature && hit.Slot == target)
        {
            Creature at = table[target];
            // The target is met three quarters of its height above its position, with no hull
            // fraction: a height of 180 gives 135.
            to = at.Position with { Y = (float)(at.Height * AimHeight + at.Position.Y) };
            return (int)hit.ObjectTag;
        }

        _hull.FromObject(hit, pads);
        float used = ObjectCollider.Fraction(_hull, from, to, plane);
        // These two flags are set only on this path. Wall and target hits leave them as they were.
        collider.LandedOnTop = plane == 0;
        collider.HitFromBelow = plane == 1;
        to = ObjectCollider.Along(from, to, used);
        return (int)hit.ObjectTag;
    }
}
