/*
 * Steers a walker around whatever blocks the straight line to its goal. CollectObstacles rebuilds
 * a list of nearby world objects threaded through PathNext, and CollectWallBlocks fills a small
 * array of wall-tile centres for a few spokes. FindNearest picks the closest of these on the goal
 * line. Calculate then joins obstacles that the mover cannot pass between into rings, marks the
 * bearings they cover in a 64-sector map, and tries gap points until the IWalkSeams visibility
 * test accepts one. The obstacle list, wall array and sector arrays persist between calls, so both
 * collect methods must run before FindNearest and Calculate for the same move.
 */
using System;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Walking;

/// <summary>
/// The walkers' way around a blocking creature or door.
/// </summary>
public sealed class PathAvoidance
{
    /// <summary>
    /// Supplies the object grid to scan and the creature objects that creature tags index into.
    /// </summary>
    private readonly ObjectWorld world;

    /// <summary>
    /// Called on each CollectWallBlocks; a null result leaves the call with no wall blocks.
    /// </summary>
    private readonly Func<TerrainTiles> map;

    private readonly IWalkSeams seams;

    /// <summary>
    /// Objects whose edge is at least this far from the mover's centre are not gathered.
    /// </summary>
    private const float ObstacleRange = 4096f;

    /// <summary>
    /// Padding added to every radius, to the height band and to the passing width between
    /// obstacles.
    /// </summary>
    private const double Margin = 2.0;

    /// <summary>
    /// Reach of a wall block in FindNearest; WallGap takes the same amount off the clearance, and
    /// WallTangentRadius plus two Margins gives the same reach again in BuildSectorMap.
    /// </summary>
    private const float WallRadius = 1750.0774f;

    private const double WallGap = -1750.077343744;

    private const double WallTangentRadius = 1748.077343744;

    /// <summary>
    /// The full turn is split into 64 bearing sectors; the mask wraps an index, and SectorFraction
    /// is one sector's share of the turn.
    /// </summary>
    private const int Sectors = 64;

    private const int SectorMask = 63;

    private const double TwoPi = 6.283185307179586;

    private const double InverseTwoPi = 0.15915494309189535;

    private const double SectorFraction = 0.015625;

    /// <summary>
    /// Starting clearance in FindNearest, so any real hit replaces it.
    /// </summary>
    private const float NoObstacle = 1e10f;

    /// <summary>
    /// Tile coordinates shift left by 10, so a tile is 1024 units wide and adding 512 reaches its
    /// centre.
    /// </summary>
    private const int HalfTile = 512;

    private const float PerTile = 1.0f / 1024.0f;

    /// <summary>
    /// The wall window runs from two tiles before to two tiles after the mover's tile on each axis,
    /// a 5 by 5 block.
    /// </summary>
    private const int WallBlockReach = 2;

    private const int WallBlockSpan = 5;

    /// <summary>
    /// Of the 25 tiles in the window the mover's own tile is always skipped, so at most 24 centres
    /// are stored.
    /// </summary>
    private const int MaxWallBlocks = 24;

    /// <summary>
    /// Neighbour cells outside 0 to 95 on either axis are skipped.
    /// </summary>
    private const int GridCells = 96;

    /// <summary>
    /// The obstacles gathered for the current path.
    /// </summary>
    private WorldObject? _obstacles;

    /// <summary>
    /// The wall block in the way, <c>-1</c> when there is none.
    /// </summary>
    public int WallBlocker { get; set; } = -1;

    private readonly Vec3[] _wallBlocks;

    /// <summary>
    /// Number of valid entries in _wallBlocks; reset on every CollectWallBlocks call.
    /// </summary>
    private int _wallBlockCount;

    private readonly bool[] _blocked;

    /// <summary>
    /// Distance to the obstacle that marked each sector last; a later Mark overwrites an earlier
    /// one.
    /// </summary>
    private readonly float[] _blockDistance;

    /// <summary>
    /// The arrays are allocated once here and reused for every path.
    /// </summary>
    public PathAvoidance(ObjectWorld world, Func<TerrainTiles> map, IWalkSeams seams)
    {
        this.world = world;
        this.map = map;
        this.seams = seams;
        _wallBlocks = new Vec3[MaxWallBlocks];
        _blocked = new bool[Sectors];
        _blockDistance = new float[Sectors];
    }

    /// <summary>
    /// Gathers the world objects that stand close enough to matter, into the scan list.
    /// </summary>
    public void CollectObstacles(WorldObject mover, Vec3 goal)
    {
        // A ghostlike mover also treats ghostlike creatures as obstacles; SkipCreature receives
        // this flag.
        var creatureCtrl = (mover.Creature.AiFlags & CreatureFlags.GhostLike) != 0;
        _obstacles = null;
        Vec3 basePos = mover.CollisionBase;
        double goalY = goal.Y - Margin;
        // Height band is the mover's base Y plus or minus ModelLift and Margin, widened to the
        // goal's Y plus or minus Margin. Example: base Y 100, lift 50, goal Y 200 gives low 48 and
        // high 152, then high is raised to 202.
        int low = X87.Chop(-Margin + basePos.Y - mover.ModelLift);
        int high = X87.Chop((double)basePos.Y + mover.ModelLift + Margin);
        if (low > goalY)
        {
            low = X87.Chop(goalY);
        }

        goalY = goal.Y + Margin;
        if (high < goalY)
        {
            high = X87.Chop(goalY);
        }

        (int cellX, int cellZ) = ObjectGrid.CellOf(basePos);
        // Scans the 3 by 3 block of grid cells around the mover; the uint cast rejects negative
        // and too large indices in one compare.
        for (int z = cellZ - 1; z <= cellZ + 1; z++)
        {
            if ((uint)z >= GridCells)
            {
                continue;
            }

            for (int x = cellX - 1; x <= cellX + 1; x++)
            {
                if ((uint)x >= GridCells)
                {
                    continue;
                }

                for (var obj = world.Grid.Head(x, z); obj is not null; obj = obj.GridNext)
                {
                    // Excluded: the mover itself, items, tiny or inactive creatures, objects out
                    // of range or outside the height band, and any object whose footprint covers
                    // the goal, which therefore cannot block reaching it.
                    if (obj == mover
                        || NotAnObstacle(obj)
                        || SkipCreature(obj, creatureCtrl)
                        || !Near(mover, obj)
                        || !InBand(obj, low, high)
                        || ContainsGoal(obj, goal))
                    {
                        continue;
                    }

                    // Pushes onto the list head, overwriting any PathNext left from an earlier
                    // call.
                    obj.PathNext = _obstacles;
                    _obstacles = obj;
                }
            }
        }
    }

    /// <summary>
    /// Any object with a radius under 1 is skipped; for creatures it also skips unused slots, the
    /// dead, ghostlike ones unless the mover is ghostlike, untargetable ones and those with Riding
    /// not -1.
    /// </summary>
    private bool SkipCreature(WorldObject obj, bool moverFlagged)
    {
        if (obj.ModelRadius < 1f)
        {
            return true;
        }

        ObjectRef id = new(obj.ObjectTag);
        if (!id.IsCreature)
        {
            return false;
        }

        WorldObject other = world.CreatureObjects[id.Index];
        Creature c = other.Creature;
        return c.InUse == 0 || c.DeathState >= DeathStates.Dead || !moverFlagged && (c.AiFlags & CreatureFlags.GhostLike) != 0 || (c.AiFlags & CreatureFlags.Untargetable) != 0 || c.Riding != -1;
    }

    private static bool NotAnObstacle(WorldObject obj)
    {
        ObjectRef id = new(obj.ObjectTag);
        return id.IsItem;
    }

    /// <summary>
    /// Clearance is centre distance minus the obstacle's radius only; it must be at least 0 and
    /// under ObstacleRange, so a mover whose centre is inside the object does not gather it.
    /// </summary>
    private static bool Near(WorldObject mover, WorldObject obj)
    {
        float clearance = (float)(PartyOrders.Distance(mover.CollisionBase, obj.CollisionBase) - obj.ModelRadius);
        return !(clearance >= ObstacleRange) && !(clearance < 0);
    }

    private static bool InBand(WorldObject obj, int low, int high)
    {
        // The object's vertical span, its base Y plus or minus ModelLift widened by Margin, must
        // overlap the band from low to high.
        return !(high < (double)obj.CollisionBase.Y - obj.ModelLift + -Margin) && !(low > (double)obj.CollisionBase.Y + obj.ModelLift + Margin);
    }

    private static bool ContainsGoal(WorldObject obj, Vec3 goal)
    {
        Vec3 center = obj.CollisionBase;
        // Moving the goal to the object's height makes this a horizontal distance check against
        // the radius.
        Vec3 treated = goal with { Y = obj.CollisionBase.Y };
        return PartyOrders.Distance(center, treated) <= obj.ModelRadius;
    }

    /// <summary>
    /// Gathers the wall tiles ahead along the walker's heading, for its diagonal moves.
    /// </summary>
    public void CollectWallBlocks(WorldObject mover, int spoke)
    {
        // Reset before the spoke test, so other spokes leave no wall blocks from a previous call.
        _wallBlockCount = 0;
        // Only spokes 0, 3 and 11 gather walls.
        switch (spoke)
        {
            case 0:
            case 3:
            case 11:
                break;
            default:
                return;
        }

        TerrainTiles? tiles = map();
        if (tiles is null)
        {
            return;
        }

        Vec3 p = mover.CollisionBase;
        // World units to tile index: X 2600 divided by 1024 is about 2.54, chopped to tile 2.
        int x = X87.Chop(p.X * (1.0f / 1024.0));
        int z = X87.Chop((1.0f / 1024.0) * p.Z);
        int current = TileAt(tiles, x, z);
        // The bound z + 5 - 2 is exclusive, so tz runs from z - 2 to z + 2.
        for (int tz = z - WallBlockReach; tz < z + WallBlockSpan - WallBlockReach; tz++)
        {
            for (int tx = x - WallBlockReach; tx < x + WallBlockSpan - WallBlockReach; tx++)
            {
                int tile = TileAt(tiles, tx, tz);
                // Skips the mover's own tile, tiles outside the map (-1) and tiles with no wall
                // flags.
                if (tile == current || tile < 0 || tiles.WallFlags[tile] == 0)
                {
                    continue;
                }

                // Tile 3 centres at 3 times 1024 plus 512, 3584; the mover's Y is copied so height
                // does not add to later distances.
                _wallBlocks[_wallBlockCount++] = new Vec3((tx << 10) + HalfTile, p.Y, (tz << 10) + HalfTile);
            }
        }
    }

    private static int TileAt(TerrainTiles tiles, int x, int z)
    {
        // Row-major index, or -1 for any coordinate outside the map.
        return x < 0 || z < 0 || x >= tiles.Width || z >= tiles.Height ? -1 : x + z * tiles.Width;
    }

    /// <summary>
    /// Finds the obstacle nearest on the way, by the clearance still to spare.
    /// <c>hit</c> carries the nearest world object, null when none stands in the way;
    /// the return is the index of a wall block nearer still, <c>-1</c> when none is.
    /// </summary>
    public int FindNearest(WorldObject mover, Vec3 goal, out WorldObject? hit)
    {
        // Objects and walls share one running minimum, so a wall is returned only when nearer than
        // every object; hit still holds the nearest object even then.
        float nearest = NoObstacle;
        hit = null;
        double widthA = mover.ModelRadius + Margin;
        for (WorldObject? probe = _obstacles; probe is not null; probe = probe.PathNext)
        {
            double widthB = probe.ModelRadius + Margin;
            if (StandsInTheWay(mover.CollisionBase, (float)widthA, goal, probe.CollisionBase, (float)widthB, out float d))
            {
                // Distance minus both padded radii; negative when the two already overlap.
                double clearance = d - widthA - widthB;
                var narrowed = (float)clearance;
                if (clearance < nearest)
                {
                    hit = probe;
                    nearest = narrowed;
                }
            }
        }

        int blocks = -1;
        for (int i = 0; i < _wallBlockCount; i++)
        {
            if (StandsInTheWay(mover.CollisionBase, (float)widthA, goal, _wallBlocks[i], WallRadius, out float d))
            {
                // Adding WallGap takes the wall's reach off, as widthB is for objects.
                double clearance = d - widthA + WallGap;
                var narrowed = (float)clearance;
                if (clearance < nearest)
                {
                    blocks = i;
                    nearest = narrowed;
                }
            }
        }

        return blocks;
    }

    /// <summary>
    /// Whether an obstacle of radius <paramref name="obstacleRadius"/> stands on the goal line from
    /// a walker of radius <paramref name="walkerRadius"/>, with the distance between their
    /// centres as well.
    /// </summary>
    public static bool StandsInTheWay(Vec3 from, float walkerRadius, Vec3 goal, Vec3 obstacle, float obstacleRadius, out float dist)
    {
        dist = 0.0f;
        Vec3 toGoal = VectorMath.Delta(from, goal);
        // A zero-length goal line means nothing can be in the way; dist stays 0.
        if (IsZeroBits(Length(toGoal)))
        {
            return false;
        }

        Vec3 toObstacle = VectorMath.Delta(from, obstacle);
        dist = Length(toObstacle);
        // An obstacle at the walker's own centre, or level with or behind it (dot product not
        // positive), is not in the way.
        if (IsZeroBits(dist) || !(VectorMath.Dot(toGoal, toObstacle) > 0.0))
        {
            return false;
        }

        Vec3 goalToObstacle = VectorMath.Delta(goal, obstacle);
        float beyond = Length(goalToObstacle);
        if (IsZeroBits(beyond))
        {
            return false;
        }

        double reach = walkerRadius + (double)obstacleRadius;
        // An obstacle past the goal only counts when it still lies within the summed radii of the
        // goal point.
        if (VectorMath.Dot(toGoal, goalToObstacle) >= 0.0 && reach <= beyond)
        {
            return false;
        }

        // The cross product with the unit goal direction has the obstacle's perpendicular distance
        // from the goal line as its length. Example: from origin, goal (10,0,0), obstacle (5,0,3),
        // reach 4: the offset is (0,-3,0), length 3, under 4, so it is in the way.
        Vec3 offset = VectorMath.Cross(NormalizedCopy(toGoal), toObstacle);
        return reach > X87.Sqrt(VectorMath.Dot(offset, offset));
    }

    private static float Length(Vec3 d)
    {
        return (float)X87.Sqrt(VectorMath.Dot(d, d));
    }

    private static bool IsZeroBits(float f)
    {
        return (float)0 == f;
    }

    private static Vec3 NormalizedCopy(Vec3 v)
    {
        // No zero guard; StandsInTheWay has already returned for a zero-length vector.
        double factor = 1.0 / X87.Sqrt(VectorMath.Dot(v, v));
        return new Vec3((float)(v.X * factor), (float)(v.Y * factor), (float)(v.Z * factor));
    }

    /// <summary>
    /// Points the creature's path at its goal, routing around the active obstacle when
    /// there is one. A false return means there is no way around.
    /// </summary>
    public bool Calculate(WorldObject mover, Creature path, WorldObject? blocker, int area)
    {
        // With neither an object nor a wall blocking, the way is the goal itself.
        if (blocker is null && WallBlocker == -1)
        {
            path.Way = path.PathGoal;
            return true;
        }

        // Rings and groups must be rebuilt in this order: each obstacle starts alone, overlaps are
        // merged, then group heads are listed behind the mover.
        mover.PathRing = mover;
        mover.PathGroup = mover;
        ResetGroups();
        MergeGroups(mover);
        LinkParents(mover);
        if (FindPathAround(mover, path, blocker, area))
        {
            return true;
        }

        path.Way = path.PathGoal;
        return false;
    }

    /// <summary>
    /// Gives every loose obstacle its own ring to start from.
    /// </summary>
    private void ResetGroups()
    {
        for (WorldObject? o = _obstacles; o is not null; o = o.PathNext)
        {
            o.PathRing = o;
            o.PathGroup = o;
        }
    }

    /// <summary>
    /// Joins the rings whose members overlap or sit close enough that the mover cannot
    /// pass between them.
    /// </summary>
    private void MergeGroups(WorldObject mover)
    {
        // Compares every unordered pair once, as inner starts after outer.
        for (WorldObject? outer = _obstacles; outer is not null; outer = outer.PathNext)
        {
            for (WorldObject? inner = outer.PathNext; inner is not null; inner = inner.PathNext)
            {
                if (inner.PathGroup == outer.PathGroup)
                {
                    continue;
                }

                double gap = PartyOrders.Distance(outer.CollisionBase, inner.CollisionBase) - (outer.ModelRadius + Margin) - (inner.ModelRadius + Margin);
                // The pair stays apart only when the gap between padded edges fits the mover's
                // padded diameter. Example: mover radius 30 needs 64; obstacles of radius 50 whose
                // centres are 200 apart leave 96, so they are not joined.
                if (2.0 * (mover.ModelRadius + Margin) <= gap)
                {
                    continue;
                }

                // Splice the inner ring into the outer ring: swap the next pointers.
                WorldObject? joined = inner.PathRing;
                inner.PathRing = outer.PathRing;
                outer.PathRing = joined;
                // Walks the joined ring from inner's old successor back round to outer, labelling
                // every member with outer's group.
                for (WorldObject? o = joined; o != outer; o = o.PathRing)
                {
                    o!.PathGroup = outer.PathGroup;
                }
            }
        }
    }

    /// <summary>
    /// Groups the obstacles under their topmost parents.
    /// </summary>
    private void LinkParents(WorldObject mover)
    {
        // Each group head's PathGroup becomes a link to the next head, with mover.PathGroup at the
        // front and null at the end.
        mover.PathGroup = null;
        for (WorldObject? o = _obstacles; o is not null; o = o.PathNext)
        {
            if (o == o.PathGroup)
            {
                o.PathGroup = mover.PathGroup;
                mover.PathGroup = o;
            }
        }
    }

    private void Mark(float low, float high, float distance)
    {
        // Bearing to sector: 6.2 radians gives 63 and 6.5 gives 66, masked to 2, so sectors 63, 0,
        // 1 and 2 are marked, wrapping past 63.
        double rawLow = low * (double)Sectors * InverseTwoPi;
        int first = Sector(rawLow);
        double rawHigh = InverseTwoPi * (high * (double)Sectors);
        int last = Sector(rawHigh);
        _blocked[first] = true;
        _blockDistance[first] = distance;
        while (first != last)
        {
            first = (first + 1) & SectorMask;
            _blocked[first] = true;
            _blockDistance[first] = distance;
        }
    }

    private static int Sector(double raw)
    {
        // Truncation goes through long and uint so the mask also wraps negative values; -1 becomes
        // 63.
        return (int)(uint)(long)X87.Truncate(raw) & SectorMask;
    }

    /// <summary>
    /// The bearing range an obstacle occupies from a point, and the distance to it.
    /// </summary>
    public static (float Low, float High, float Distance) Tangents(Vec3 from, double radii, Vec3 to)
    {
        Vec3 bearing = VectorMath.Delta(from, to);
        var length = (float)X87.Sqrt(VectorMath.Dot(bearing, bearing));
        // Bearing in the XZ plane, moved into 0 to 2π.
        var centre = (float)X87.Atan2(bearing.Z, bearing.X);
        while (centre < (float)0)
        {
            centre = (float)(centre + TwoPi);
        }

        // Half-width is asin of radii over distance, capped at 1 so a point inside the padded
        // radius covers a half turn. Example: radii 100 at distance 200 gives about 0.524 on each
        // side.
        float spread = (float)(radii / length);
        if (spread >= (float)1)
        {
            spread = 1f;
        }

        float arc = (float)X87.Asin(spread);
        float low = (float)((double)centre - arc);
        float high = (float)((double)centre + arc);
        // Keeps low at or below high and both non-negative, so Mark can walk upward from low.
        while (low > high)
        {
            high = (float)(high + TwoPi);
        }

        while (low < (float)0 || high < (float)0)
        {
            low = (float)(low + TwoPi);
            high = (float)(high + TwoPi);
        }

        return (low, high, length);
    }

    private static double RadiiBetween(WorldObject a, WorldObject b)
    {
        return a.ModelRadius + Margin + b.ModelRadius + Margin;
    }

    private void BuildSectorMap(WorldObject mover, WorldObject? group)
    {
        // Cleared each time, so only the given group and the current wall blocks are marked.
        Array.Clear(_blocked);
        Array.Clear(_blockDistance);
        if (group is not null)
        {
            WorldObject member = group;
            // Visits each member of the group's ring once, starting and stopping at the group
            // object.
            do
            {
                var (low, high, distance) = Tangents(mover.CollisionBase, RadiiBetween(mover, member), member.CollisionBase);
                Mark(low, high, distance);
                member = member.PathRing!;
            } while (member != group);
        }

        for (int i = 0; i < _wallBlockCount; i++)
        {
            // The wall reach here matches FindNearest: mover radius plus Margin plus WallRadius.
            var (low, high, distance) = Tangents(mover.CollisionBase, mover.ModelRadius + Margin + WallTangentRadius + Margin, _wallBlocks[i]);
            Mark(low, high, distance);
        }
    }

    /// <summary>
    /// The widest gaps on either side of the way: their centre angles, and the distance
    /// to the blockage that bounds each.
    /// </summary>
    public bool Escape(float heading, out float first, out float firstDistance, out float second, out float secondDistance)
    {
        double raw = heading * (double)Sectors * InverseTwoPi;
        int sector = Sector(raw);

        int forward = sector;
        int after = 0;
        // Counts blocked sectors upward from the heading until a free one; all 64 blocked means no
        // escape and every output stays 0.
        while (after < Sectors && _blocked[forward])
        {
            forward = (forward + 1) & SectorMask;
            after++;
        }

        first = firstDistance = second = secondDistance = 0f;
        if (after == Sectors)
        {
            return false;
        }

        int backward = sector;
        int before = 0;
        while (before < Sectors && _blocked[backward])
        {
            backward = (backward - 1) & SectorMask;
            before++;
        }

        // Distances come from the last blocked sector on each side.
        float farSide = _blockDistance[(backward + 1) & SectorMask];
        float nearSide = _blockDistance[(forward - 1) & SectorMask];
        // Each side costs its blocked count squared times its bounding distance; the cheaper side
        // becomes first, and a tie goes forward. Example: 3 sectors at 100 cost 900, 2 at 300 cost
        // 1200, so forward is first.
        float backwardWidth = (float)(before * ((double)farSide * before));
        float forwardWidth = (float)((double)nearSide * after * after);
        if (backwardWidth >= forwardWidth)
        {
            sector = forward;
            firstDistance = nearSide;
            secondDistance = farSide;
        }
        else
        {
            sector = backward;
            firstDistance = farSide;
            backward = forward;
            secondDistance = nearSide;
        }

        // An angle is the start of its sector: sector 16 gives π/2.
        second = (float)(SectorFraction * (TwoPi * (uint)backward));
        first = (float)((uint)sector * TwoPi * SectorFraction);
        return true;
    }

    /// <summary>
    /// Picks the way around the group: the preferred gap, then the other one, then each
    /// at half distance, until one is in view. A false return leaves the goal as the way.
    /// </summary>
    private bool FindPathAround(WorldObject mover, Creature path, WorldObject? group, int area)
    {
        BuildSectorMap(mover, group);
        Vec3 from = mover.CollisionBase;
        Vec3 bearing = VectorMath.Delta(from, path.PathGoal);
        var goalDistance = (float)X87.Sqrt(VectorMath.Dot(bearing, bearing));
        var centre = (float)X87.Atan2(bearing.Z, bearing.X);
        // Fully enclosed: the way falls back to the goal with the goal distance as width.
        if (!Escape(centre, out var senses, out var distance, out var senses2, out var distance2))
        {
            path.Way = path.PathGoal;
            path.WayWidth = goalDistance;
            return false;
        }

        // First candidate: the preferred gap's angle, out to the distance of the blockage bounding
        // it.
        Set(path, from, senses, distance);
        // A negative area skips all visibility tests and keeps the first candidate.
        if (area < 0)
        {
            return true;
        }

        if (Visible(area, from, path.Way))
        {
            return true;
        }

        // When the group object is a creature with Action 1, only the first gap at half distance
        // is tried next, never the second gap.
        if (group is not null && new ObjectRef(group.ObjectTag).IsCreature && world.CreatureObjects[new ObjectRef(group.ObjectTag).Index].Creature.Action == 1)
        {
            Set(path, from, senses, (float)(distance * 0.5));
            path.WayWidth = (float)(0.5 * distance);
            if (!Visible(area, from, path.Way))
            {
                path.Way = path.PathGoal;
                path.WayWidth = goalDistance;
            }

            return true;
        }

        // Otherwise the order is second gap, first at half distance, second at half distance, then
        // the goal; all of these return true.
        Set(path, from, senses2, distance2);
        if (Visible(area, from, path.Way))
        {
            return true;
        }

        Set(path, from, senses, (float)(distance * 0.5));
        path.WayWidth = (float)(0.5 * distance);
        if (Visible(area, from, path.Way))
        {
            return true;
        }

        Set(path, from, senses2, (float)(distance2 * 0.5));
        path.WayWidth = (float)(0.5 * distance2);
        if (!Visible(area, from, path.Way))
        {
            path.Way = path.PathGoal;
            path.WayWidth = goalDistance;
        }

        return true;
    }

    private static void Set(Creature path, Vec3 from, float angle, float radius)
    {
        // A point on a circle around the mover at the given angle, at the goal's height.
        path.Way = new Vec3((float)(X87.Cos(angle) * radius + from.X), path.PathGoal.Y, (float)(X87.Sin(angle) * radius + from.Z));
        path.WayWidth = radius;
    }

    private bool Visible(int area, Vec3 from, Vec3 to)
    {
        // The segment is clipped to the area's bounds before the see-through test.
        Vec3 clipped = seams.ClipToBounds(area, from, to);
        return seams.CanSeeThrough(area, from, clipped);
    }
}
