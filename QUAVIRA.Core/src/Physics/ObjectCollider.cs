/*
 * Moves a world object's collision base from an old position toward its new one, and stops or
 * deflects it at the nearest solid object or terrain wall on that segment. Both public entry
 * points snap the move through Begin. Search then finds the closest hit among wall tiles and the
 * 3x3 grid cells around the start, and the shared ObjectHull is rebuilt for that hit before the
 * base is moved. Slide pushes the base out through the hit face and then runs Stop on the
 * deflected path. Stop pulls the base back along its path to 0.5 units short of the face.
 */
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Physics;

public sealed class ObjectCollider
{
    /// <summary>
    /// Slide's result when every move component is 0.5 units or less, so nothing moves; Stop
    /// returns 0 in that case instead.
    /// </summary>
    public const int NoMove = -2;
    /// <summary>
    /// Result of Slide and Stop when the nearest hit is a terrain wall; an object hit returns that
    /// object's ObjectTag and no hit returns 0.
    /// </summary>
    public const int HitWall = -1;

    /// <summary>
    /// Count drops any move component whose absolute value is not strictly above this to zero.
    /// </summary>
    private const double SmallestStep = 0.5;
    /// <summary>
    /// Factor applied to ModelRadius to get an object's half-width on X and Z; a radius of 100
    /// gives about ±70.71.
    /// </summary>
    private const double BoxShare = 0.7071067812;
    /// <summary>
    /// Gap kept between the base and a hit face by PushOut and Fraction.
    /// </summary>
    private const double PushOutside = 0.5;
    /// <summary>
    /// Starting bounds for Range, so the first Widen call replaces both min and max for any
    /// coordinate inside ±999999.
    /// </summary>
    private const float Unbounded = 999999.0f;
    /// <summary>
    /// Width and height of ObjectGrid in cells; neighbour indices outside 0..95 are skipped.
    /// </summary>
    private const uint GridCells = 96u;
    /// <summary>
    /// Turns a world X or Z into a terrain tile index, so tiles are 1024 units wide.
    /// </summary>
    private const int TileShift = 10;

    private readonly ObjectGrid _grid;
    private readonly Func<TerrainTiles?> _terrain;
    /// <summary>
    /// Single hull shared by Search, NearestWall and the hit handling. Each use rebuilds it, so
    /// after Search it holds the last candidate tested and must be rebuilt for the winner.
    /// </summary>
    private readonly ObjectHull _hull = new();

    public ObjectCollider(ObjectGrid grid, Func<TerrainTiles?> terrain)
    {
        _grid = grid;
        _terrain = terrain;
        // Default margin of 128 units on every side, added to the swept box before candidates are
        // tested.
        ClipPad = new HullBox(new Vec3(-128, -128, -128), new Vec3(128, 128, 128));
    }

    /// <summary>
    /// Set by NoteFace on object hits only: true when the hit plane is 0, the top face. Wall hits
    /// and misses leave it unchanged.
    /// </summary>
    public bool LandedOnTop { get; set; }

    public bool HitFromBelow { get; set; }

    /// <summary>
    /// Squared length of the snapped move, which Slide lowers to the squared distance of the
    /// nearest hit.
    /// </summary>
    public float NearestHit { get; set; }

    public HullBox ClipPad { get; set; }

    /// <summary>
    /// Returns NoMove, 0, HitWall or the hit object's ObjectTag. On a hit, the base is first pushed
    /// out through the hit face; Stop then re-traces from oldBase to that pushed point, so the
    /// deflected path is itself checked and clamped.
    /// </summary>
    public int Slide(WorldObject moving, Vec3 oldBase, bool walls)
    {
        if (!Begin(moving, oldBase, out float length))
        {
            return NoMove;
        }
        NearestHit = length;
        if (0.0.AboveOrEqual(length))
        {
            return 0;
        }
        float nearest = length;
        Found found = Search(moving, oldBase, walls, ref nearest);
        NearestHit = nearest;
        if (found.Object is WorldObject other)
        {
            // The hull still holds the last candidate from Search's loop, so it is rebuilt from
            // the winner before its plane index is used.
            _hull.FromObject(other, Pads(moving));
            NoteFace(found.Plane);
            PushOut(moving, found.Plane);
            Stop(moving, oldBase, walls);
            return (int)other.ObjectTag;
        }
        if (found.Wall is not WallHit wall)
        {
            return 0;
        }
        // Rebuilding from the same corner and flags gives the same normal set the plane index
        // refers to, so PushOut has to run before the box normals are restored.
        bool boxNormals = _hull.FromWall(wall.Corner, wall.Flags, Pads(moving));
        PushOut(moving, found.Plane);
        if (boxNormals)
        {
            _hull.UseBoxNormals();
        }
        Stop(moving, oldBase, walls);
        return HitWall;
    }

    /// <summary>
    /// Returns 0 for no move or no hit. Otherwise it moves the base back along oldBase→base to 0.5
    /// units short of the hit face and returns the object's ObjectTag or HitWall. Unlike Slide, it
    /// leaves NearestHit alone.
    /// </summary>
    public int Stop(WorldObject moving, Vec3 oldBase, bool walls)
    {
        if (!Begin(moving, oldBase, out float length))
        {
            return 0;
        }
        if (!0.0.Below(length))
        {
            return 0;
        }
        Found found = Search(moving, oldBase, walls, ref length);
        if (found.Object is WorldObject other)
        {
            _hull.FromObject(other, Pads(moving));
            NoteFace(found.Plane);
            PullBack(moving, oldBase, found.Plane);
            return (int)other.ObjectTag;
        }
        if (found.Wall is not WallHit wall)
        {
            return 0;
        }
        bool boxNormals = _hull.FromWall(wall.Corner, wall.Flags, Pads(moving));
        // Fraction is taken while the diagonal normals from FromWall are still current, since the
        // plane index refers to them.
        float fraction = Fraction(moving, oldBase, found.Plane);
        if (boxNormals)
        {
            _hull.UseBoxNormals();
        }
        MoveAlong(moving, oldBase, fraction);
        return HitWall;
    }

    /// <summary>
    /// Zeroes each small component of the move, writes the snapped point back to CollisionBase and
    /// gives the squared move length. It returns false with length 0 when all three components
    /// vanish. Example: a move of (0.4, 0, 3) becomes (0, 0, 3) with length 9.
    /// </summary>
    private static bool Begin(WorldObject moving, Vec3 oldBase, out float length)
    {
        Vec3 move = VectorMath.Delta(oldBase, moving.CollisionBase);
        move = new Vec3(Count(move.X), Count(move.Y), Count(move.Z));
        length = 0.0f;
        if (IsZero(move.X) && IsZero(move.Y) && IsZero(move.Z))
        {
            return false;
        }
        moving.CollisionBase = VectorMath.Sum(oldBase, move);
        length = (float)VectorMath.LengthSquared(move);
        return true;
    }

    private static float Count(float value) =>
        X87.Above(X87.Abs(value), SmallestStep) ? value : 0.0f;

    private static bool IsZero(float value) => value == 0.0f;

    /// <summary>
    /// Half-extents of the mover's box, centred on its base: ModelRadius × 0.7071 on X and Z, and
    /// ModelLift on Y.
    /// </summary>
    private static HullBox Pads(WorldObject moving)
    {
        double reach = moving.ModelRadius * BoxShare;
        return new HullBox(
            new Vec3((float)-reach, -moving.ModelLift, (float)-reach),
            new Vec3((float)reach, moving.ModelLift, (float)reach));
    }

    /// <summary>
    /// nearest starts at the squared move length and shrinks with each closer hit, walls first, so
    /// an object wins only if it is strictly closer than the best wall. An object hit discards the
    /// wall hit; with no object hit, the wall (or null) and its plane are returned.
    /// </summary>
    private Found Search(WorldObject moving, Vec3 oldBase, bool walls, ref float nearest)
    {
        Vec3 newBase = moving.CollisionBase;
        HullBox pads = Pads(moving);
        HullBox box = MoveBox(oldBase, newBase, pads);
        int plane = 0;
        WallHit? wall = walls ? NearestWall(oldBase, newBase, box, pads, ref nearest, out plane) : default(WallHit?);

        // Only the 3x3 cells around the start cell are scanned, however long the move is.
        var (startX, startZ) = ObjectGrid.CellOf(oldBase);
        Creature? self = moving.Creature;
        // An untargetable moving creature changes which creatures block it; see Blocks.
        bool untargetable = self is not null && new ObjectRef(moving.ObjectTag).IsCreature && self.CannotBeTargeted;

        WorldObject? other = null;
        int hitPlane = -1;
        for (int z = startZ - 1; z <= startZ + 1; z++)
        {
            // The uint cast also rejects negative indices, so edge cells skip their missing
            // neighbours.
            if ((uint)z >= GridCells)
            {
                continue;
            }
            for (int x = startX - 1; x <= startX + 1; x++)
            {
                if ((uint)x >= GridCells)
                {
                    continue;
                }
                for (WorldObject? o = _grid.Head(x, z); o is not null; o = o.GridNext)
                {
                    if (ReferenceEquals(o, moving) || new ObjectRef(o.ObjectTag).IsItem)
                    {
                        continue;
                    }
                    if (!Blocks(o, untargetable) || !InBox(box, o, pads))
                    {
                        continue;
                    }
                    _hull.FromObject(o, pads);
                    float distance = _hull.HitDistance(oldBase, newBase, out int hitOn);
                    // HitDistance gives -1 for a miss or a segment starting inside the hull, and
                    // an equal distance keeps the earlier hit.
                    if (0.0.Above(distance) || !distance.Below(nearest))
                    {
                        continue;
                    }
                    nearest = distance;
                    other = o;
                    hitPlane = hitOn;
                }
            }
        }
        return other is null ? new Found(null, wall, plane) : new Found(other, null, hitPlane);
    }

    /// <summary>
    /// Tests every flagged tile touched by the swept box and keeps the closest hit, passing back
    /// its plane and squared distance. The range runs one tile past both ends: box X 1500..2600
    /// gives minX 1 and maxX 3, so tiles 0 to 3 are tried.
    /// </summary>
    internal WallHit? NearestWall(Vec3 from, Vec3 to, HullBox box, HullBox pads, ref float nearest, out int plane)
    {
        WallHit? hit = null;
        plane = 0;
        TerrainTiles? terrain = _terrain();
        if (terrain is null)
        {
            return null;
        }
        int minX = X87.Chop(box.Mins.X) >> TileShift;
        int maxX = (X87.Chop(box.Maxs.X) >> TileShift) + 1;
        int minZ = X87.Chop(box.Mins.Z) >> TileShift;
        int maxZ = (X87.Chop(box.Maxs.Z) >> TileShift) + 1;
        for (int tx = minX - 1; tx <= maxX; tx++)
        {
            for (int tz = minZ - 1; tz <= maxZ; tz++)
            {
                // Tiles outside the terrain are skipped; tiles are stored row by row, with Width
                // tiles per row.
                if (tx < 0 || tz < 0 || tx >= terrain.Width || tz >= terrain.Height)
                {
                    continue;
                }
                int tile = tz * terrain.Width + tx;
                byte flags = terrain.WallFlags[tile];
                if (flags == 0)
                {
                    continue;
                }
                Vec3 corner = new(tx << TileShift, terrain.Heights[tile], tz << TileShift);
                bool boxNormals = _hull.FromWall(corner, flags, pads);
                float distance = _hull.HitDistance(from, to, out int planeHit);
                // Normals are restored right after the trace, because FromObject and the axis
                // branch of FromWall do not set Normals themselves.
                if (boxNormals)
                {
                    _hull.UseBoxNormals();
                }
                if (0.0.Above(distance) || !distance.Below(nearest))
                {
                    continue;
                }
                nearest = distance;
                plane = planeHit;
                hit = new WallHit(corner, flags);
            }
        }
        return hit;
    }

    /// <summary>
    /// Objects with a turning object, or with a radius that BitsBelow puts under 1, never block.
    /// Non-creatures always block, and creatures not in use never do. An untargetable mover is
    /// blocked only by untargetable creatures. Otherwise a creature blocks only if DeathState is
    /// below 3, it is targetable, AiFlags bit 0x200000 is clear and Riding is -1.
    /// </summary>
    private static bool Blocks(WorldObject o, bool selfUntargetable)
    {
        if (o.HasTurningObject || o.ModelRadius.BitsBelow(1.0f))
        {
            return false;
        }
        if (!new ObjectRef(o.ObjectTag).IsCreature)
        {
            return true;
        }
        Creature? other = o.Creature;
        if (other.InUse == 0)
        {
            return false;
        }
        if (selfUntargetable)
        {
            return other.CannotBeTargeted;
        }
        return other.DeathState < 3 && !other.CannotBeTargeted
            && (other.AiFlags & 0x200000) == 0 && other.Riding == -1;
    }

    /// <summary>
    /// Bounding box of from→to, grown by ClipPad and then by pads. Example: X 0..300 with ClipPad
    /// ±128 and pads ±70.71 gives X −198.71..498.71.
    /// </summary>
    internal HullBox MoveBox(Vec3 from, Vec3 to, HullBox pads)
    {
        var (minX, maxX) = Range(from.X, to.X);
        var (minY, maxY) = Range(from.Y, to.Y);
        var (minZ, maxZ) = Range(from.Z, to.Z);
        var batch = new HullBox(
            VectorMath.Sum(ClipPad.Mins, new Vec3(minX, minY, minZ)),
            VectorMath.Sum(ClipPad.Maxs, new Vec3(maxX, maxY, maxZ)));
        return new HullBox(VectorMath.Sum(batch.Mins, pads.Mins), VectorMath.Sum(batch.Maxs, pads.Maxs));
    }

    private static (float, float) Range(float a, float b)
    {
        float min = Unbounded;
        float max = -Unbounded;
        Widen(a, ref min, ref max);
        Widen(b, ref min, ref max);
        return (min, max);
    }

    private static void Widen(float value, ref float min, ref float max)
    {
        if (value.Below(min))
        {
            min = value;
        }
        if (value.Above(max))
        {
            max = value;
        }
    }

    /// <summary>
    /// Builds o's own box from its radius share and lift, grows it by the mover's pads and tests
    /// overlap with box on all three axes; touching counts as overlap.
    /// </summary>
    private static bool InBox(HullBox box, WorldObject o, HullBox pads)
    {
        Vec3 basePoint = o.CollisionBase;
        double reach = o.ModelRadius * BoxShare;
        var mins = new Vec3((float)(basePoint.X - reach), (float)((double)basePoint.Y - o.ModelLift), (float)(basePoint.Z - reach));
        var maxs = new Vec3((float)(basePoint.X + reach), (float)((double)basePoint.Y + o.ModelLift), (float)(basePoint.Z + reach));
        mins = VectorMath.Sum(mins, pads.Mins);
        maxs = VectorMath.Sum(maxs, pads.Maxs);
        return Reaches(mins.X, maxs.X, box.Mins.X, box.Maxs.X)
            && Reaches(mins.Y, maxs.Y, box.Mins.Y, box.Maxs.Y)
            && Reaches(mins.Z, maxs.Z, box.Mins.Z, box.Maxs.Z);
    }

    private static bool Reaches(float low, float high, float boxMin, float boxMax) =>
        !high.Below(boxMin) && !low.Above(boxMax);

    /// <summary>
    /// Plane 0 is the +Y top face of an object hull and plane 1 the −Y bottom face.
    /// </summary>
    private void NoteFace(int plane)
    {
        LandedOnTop = plane == 0;
        HitFromBelow = plane == 1;
    }

    /// <summary>
    /// Moves the base along the face normal onto the plane and then 0.5 further in the same
    /// direction. Example: plane distance 100 and base dot 90 give side 10, then 10.5, so the base
    /// ends at 100.5, just in front of the face.
    /// </summary>
    private void PushOut(WorldObject moving, int plane)
    {
        Vec3 normal = _hull.Normals[plane];
        Vec3 point = moving.CollisionBase;
        float side = (float)-((double)point.Y * normal.Y + (double)point.X * normal.X + (double)point.Z * normal.Z - _hull.Distance(plane));
        side = (float)(side + (0.0.Above(side) ? -PushOutside : PushOutside));
        moving.CollisionBase = VectorMath.Sum(VectorMath.Scale(normal, side), point);
    }

    private void PullBack(WorldObject moving, Vec3 oldBase, int plane)
    {
        float fraction = Fraction(moving, oldBase, plane);
        MoveAlong(moving, oldBase, fraction);
    }

    private float Fraction(WorldObject moving, Vec3 oldBase, int plane) =>
        Fraction(_hull, oldBase, moving.CollisionBase, plane);

    /// <summary>
    /// Returns how far along from→to lies the point 0.5 units from the plane on from's side.
    /// Example: distance 100, start 110 and end 90 give (100.5 − 110) / (90 − 110) = 0.475, and
    /// Along then lands at 100.5.
    /// </summary>
    internal static float Fraction(ObjectHull hull, Vec3 from, Vec3 to, int plane)
    {
        Vec3 normal = hull.Normals[plane];
        float start = (float)((double)from.Y * normal.Y + (double)from.X * normal.X + (double)from.Z * normal.Z);
        float end = (float)((double)to.Y * normal.Y + (double)to.X * normal.X + (double)to.Z * normal.Z);
        float distance = hull.Distance(plane);
        double side = 0.0.Below((double)start - distance) ? PushOutside : -PushOutside;
        return (float)((distance + side - start) / ((double)end - start));
    }

    private static void MoveAlong(WorldObject moving, Vec3 oldBase, float fraction)
    {
        moving.CollisionBase = Along(oldBase, moving.CollisionBase, fraction);
    }

    /// <summary>
    /// Linear interpolation: from + (to − from) × fraction.
    /// </summary>
    internal static Vec3 Along(Vec3 from, Vec3 to, float fraction) =>
        VectorMath.Sum(from, VectorMath.Scale(VectorMath.Delta(from, to), fraction));

    internal readonly record struct WallHit(Vec3 Corner, byte Flags);

    /// <summary>
    /// Search's result: at most one of Object and Wall is set, and Plane indexes the hull normals
    /// used for that hit.
    /// </summary>
    private readonly record struct Found(WorldObject? Object, WallHit? Wall, int Plane);
}
