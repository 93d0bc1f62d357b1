using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

/// <summary>
///   A creature's path checked against the level it walks in: the interior areas, the terrain and
///   the turning objects, with the floor met, the reported flags and the special direction kept
///   between calls.
/// </summary>
public sealed class WorldClip
{
    private readonly IClipLevel level;

    /// <summary>The hull a creature walks with.</summary>
    public const int Hull = 1;

    /// <summary>The layer most work is tested in.</summary>
    private const int VisibleHull = 0;

    /// <summary>
    ///   How far above a point the water surface is looked for.
    /// </summary>
    private const double SurfaceSearch = 10000.0;

    /// <summary>The floor type a clip starts from.</summary>
    private const int StaticWorldModel = 0;

    /// <summary>
    ///   The flags set when the way gives out.
    /// </summary>
    private const byte GaveUp = 1;

    /// <summary>Set on the flags when the terrain moved the creature's foot.</summary>
    private const int GroundAdjusted = 0x2;

    /// <summary>
    ///   Set on the result when the start lay in an interior area.
    /// </summary>
    private const int ReturnedInArea = 0x1;

    /// <summary>
    ///   Set on the result when the end lay in an area's bounds though the start did not.
    /// </summary>
    private const int ReturnedInBounds = 0x2;

    /// <summary>
    ///   Set on the result when the move reported any flags.
    /// </summary>
    private const int ReturnedBlocked = 0x4;

    /// <summary>
    ///   Set on the result when the move gave up.
    /// </summary>
    private const int ReturnedWall = 0x8;

    /// <summary>Starts over one level.</summary>
    public WorldClip(IClipLevel level)
    {
        this.level = level;
        // -1 is the default for the model a clip leaves out.
        SkippedModel = -1;
    }

    /// <summary>What the floor detection of the last clip ended on.</summary>
    public FloorContact Floor { get; set; }

    /// <summary>Which bsp area the last clip went through.</summary>
    public int FloorBsp { get; set; }

    /// <summary>The direction the last special move reported.</summary>
    public Vec3 SpecialDirection { get; set; }

    /// <summary>The flags the last clip reported.</summary>
    public int ClipFlags { get; set; }

    /// <summary>Whether the terrain last moved the creature along the ground.</summary>
    public bool GroundChanged { get; set; }

    /// <summary>The object model a clip leaves out, -1 the default.</summary>
    public int SkippedModel { get; set; }

    /// <summary>Whether a hit records its normal.</summary>
    public bool RecordsNormal { get; set; }

    /// <summary>The normal the last recorded hit met.</summary>
    public Vec3 MetNormal { get; set; }

    /// <summary>The normal a trace met, where one is being recorded.</summary>
    public void Met(Vec3 normal)
    {
        if (RecordsNormal)
        {
            MetNormal = normal;
        }
    }

    /// <summary>
    ///   A creature's path from one point to another checked against the interiors, the turning
    ///   objects and the terrain; the result holds where it ends and what it met.
    /// </summary>
    public ClipResult Clip(Vec3 from, Vec3 to, bool slides, float stepUp, ClipOptions options,
        bool forceGround = false)
    {
        Vec3 at = from;
        bool inside = false, reaching = false;
        byte flags = 0;
        Vec3? backed = null;
        bool raise = stepUp != 0.0f;
        // Only the floor type is reset. Its normal and distance keep the previous clip's values
        // until a new floor is noted.
        Floor = Floor with { Type = StaticWorldModel };
        ClipFlags = 0;
        if (level.HasInteriors)
        {
            int where = level.AreaAt(at);
            inside = where != -1;
            // Only a start outside every area tests the end against area bounds.
            if (!inside)
            {
                where = level.AreaBoundsAt(to);
                reaching = where != -1;
            }
            if (inside || reaching)
            {
                FloorBsp = where;
                BspArea bsp = level.Area(where);
                Vec3 start;
                if (raise)
                {
                    Vec3 last = bsp.ToBsp(from);
                    Vec3 end = at;
                    // The world start is raised by the full step-up, and `at` stays raised for the
                    // turning pass. The bsp start comes from a move up from the unraised point, so
                    // a ceiling stops the lift.
                    end.Y = (float)(at.Y + stepUp);
                    at = end;
                    start = Move(bsp, last, bsp.ToBsp(at)).End;
                }
                else
                {
                    start = bsp.ToBsp(at);
                }
                to = ThroughInterior(bsp, where, from, start, bsp.ToBsp(to), to, slides, options, ref flags);
                // The stop point is kept only when entering from outside and the move reported
                // flags. The terrain clip may then prefer it.
                if (reaching && flags != 0)
                {
                    backed = to;
                }
            }
            // Turning objects are checked whenever the level has interiors, even when the start is
            // outdoors. The flags their pass returns replace the interior flags.
            TurningPass? pass = level.PassTurningObjects(this, from, at, to, stepUp, slides, flags, Rules(options));
            if (pass is { } way)
            {
                to = way.End;
                flags = way.Flags;
                Floor = way.Floor;
            }
            ClipFlags = flags;
        }
        // Terrain is skipped whenever the start lies inside an area.
        if (level.HasTerrain && !inside)
        {
            to = OnTheGround(from, to, forceGround, backed);
        }
        // Starting inside and giving up yields 0x1 | 0x4 | 0x8 = 0xD.
        int result = (inside ? ReturnedInArea : 0) | (reaching ? ReturnedInBounds : 0) |
                     (flags != 0 ? ReturnedBlocked : 0) |
                     ((flags & GaveUp) != 0 ? ReturnedWall : 0);
        return new ClipResult(result, to, ClipFlags, Floor.Type, FloorBsp, Floor.Distance, Floor.Normal, SpecialDirection);
    }

    /// <summary>The interior half of a clip: a move through the area, tried again at the end's height where it fell short.</summary>
    private Vec3 ThroughInterior(BspArea bsp, int area, Vec3 from, Vec3 bspStart, Vec3 bspEnd, Vec3 to,
        bool slides, ClipOptions options, ref byte flags)
    {
        if (VectorMath.IsAboutZero(VectorMath.Delta(bspStart, bspEnd)))
        {
            // A zero-length path returns the world end unchanged, with the flags left as they
            // were.
            return to;
        }
        Vec3 reaching = bspEnd;
        // A slide may move the start as well, and the retry below begins from that moved start.
        flags |= (byte)MoveAny(bsp, area, ref bspStart, ref bspEnd, slides, options);
        if (HullQueries.IsValidPoint(bsp.Mover.Hull, VisibleHull, bspEnd))
        {
            return bsp.ToWorld(bspEnd);
        }
        // The retry aims straight up or down from the start to the target's height. It would add
        // nothing when the heights already match.
        if (X87.Equal(reaching.Y, bspStart.Y))
        {
            // Giving up replaces every earlier flag.
            flags = GaveUp;
            return BackToStart(from);
        }
        Vec3 rising = bspStart;
        rising.Y = reaching.Y;
        bspEnd = rising;
        flags |= (byte)MoveAny(bsp, area, ref bspStart, ref bspEnd, slides, options);
        if (HullQueries.IsValidPoint(bsp.Mover.Hull, VisibleHull, bspEnd))
        {
            return bsp.ToWorld(bspEnd);
        }
        flags = GaveUp;
        return BackToStart(from);
    }

    /// <summary>The start point a failed move falls back to, its X passed through a load and store.</summary>
    public static Vec3 BackToStart(Vec3 start)
    {
        Vec3 result = start;
        result.X = X87.LoadStore(start.X);
        return result;
    }

    /// <summary>A stopping move, a special move or a slide, as asked, with where its path lands.</summary>
    private int MoveAny(BspArea bsp, int area, ref Vec3 from, ref Vec3 to, bool slides, ClipOptions options)
    {
        if (!slides)
        {
            MoveResult stop = Move(bsp, from, to);
            to = stop.End;
            return (int)stop.Flags;
        }
        if (options.SpecialHit)
        {
            SpecialMoveResult special = level.MoveSpecial(area, from, to, Hull,
                new SlideRules(SkippedModel, options.SlopeCorrect, false));
            to = special.To;
            // A special move with no direction keeps the last one.
            SpecialDirection = special.Direction ?? SpecialDirection;
            if (special.FloorPlane >= 0)
            {
                NoteFloor(bsp.Mover.Hull.Planes[special.FloorPlane]);
            }
            return (int)special.Flags;
        }
        SlideResult slide = SlideIn(bsp.Mover, from, to, Rules(options), Hull);
        from = slide.From;
        to = slide.To;
        return (int)slide.Flags;
    }

    /// <summary>The slide rules a clip passes on.</summary>
    private SlideRules Rules(ClipOptions options) => new(SkippedModel, options.SlopeCorrect, options.FakePlane);

    /// <summary>A slide in a model's hull, with the floor it slid on and the plane it met noted.</summary>
    public SlideResult SlideIn(BspMover mover, Vec3 from, Vec3 to, SlideRules rules, int hull = Hull)
    {
        SlideResult slid = mover.Slide(from, to, hull, rules, null);
        if (slid.FloorPlane >= 0)
        {
            NoteFloor(mover.Hull.Planes[slid.FloorPlane]);
        }
        if (slid.HitPlane >= 0)
        {
            Met(slid.Normal);
        }
        return slid;
    }

    /// <summary>The water surface above a point, zero outside the interiors.</summary>
    public float WaterSurface(Vec3 point)
    {
        int area = level.AreaAt(point);
        // Zero is returned outside interiors, which cannot be told apart from a surface at height
        // zero.
        if (area == -1)
        {
            return 0.0f;
        }
        BspArea bsp = level.Area(area);
        Vec3 above = point;
        above.Y = (float)(point.Y + SurfaceSearch);
        // The search runs up to 10000 units and stops on air or solid. The surface is where that
        // move ends.
        Vec3 end = bsp.Mover.Move(bsp.ToBsp(point), bsp.ToBsp(above), VisibleHull, SkippedModel,
            null, HullStop.AirOrSolid).End;
        Vec3 surface = bsp.ToWorld(end);
        return surface.Y;
    }

    /// <summary>A path in an area, a move against the walls in the walking hull.</summary>
    private MoveResult Move(BspArea bsp, Vec3 from, Vec3 to) =>
        MoveIn(bsp.Mover, from, to, Hull, HullStop.Solid);

    /// <summary>A path in a mover's own hull, at a layer and stopping on what it stops on.</summary>
    public MoveResult MoveIn(BspMover mover, Vec3 from, Vec3 to, int hull = Hull,
        HullStop stop = HullStop.Solid)
    {
        MoveResult result = mover.Move(from, to, hull, SkippedModel, null, stop);
        // A floor is noted only when the Floor flag is set, using the hit plane's index.
        if (result.Flags.HasFlag(Collision.MoveFlags.Floor))
        {
            NoteFloor(mover.Hull.Planes[result.HitPlane]);
        }
        if (result.HitPlane >= 0)
        {
            Met(result.Normal);
        }
        return result;
    }

    /// <summary>The floor a clip reached, on the area's own plane.</summary>
    private void NoteFloor(HullPlane plane) => Floor = new FloorContact(1, plane.Normal, plane.Distance);

    /// <summary>The terrain clipping, which keeps a creature on the map and on the ground.</summary>
    private Vec3 OnTheGround(Vec3 from, Vec3 to, bool forceGround, Vec3? bspStop)
    {
        TerrainTiles terrain = level.Terrain;
        to = terrain.KeepOnMap(to);
        bool? changed = terrain.AdjustBase(ref to, forceGround);
        // A null answer keeps the previous GroundChanged value, which carries over between clips.
        if (changed is { } adjusted)
        {
            GroundChanged = adjusted;
        }
        if (GroundChanged || forceGround)
        {
            // This is an assignment, so it replaces the interior and turning flags set earlier.
            ClipFlags = GroundAdjusted;
        }
        if (bspStop is not { } bsp)
        {
            return to;
        }
        float length = (float)VectorMath.Magnitude(VectorMath.Delta(from, bsp));
        // The terrain end is dropped when it lies farther from the start than the interior stop.
        // With the stop 10 away and the terrain end 15 away, the stop wins.
        return X87.Above(VectorMath.Magnitude(VectorMath.Delta(from, to)), length) ? bsp : to;
    }
}
