
/*
 * Moves a point through the BSP trees of a collision hull's placed models and stops it just short
 * of the first plane that leads into a blocking leaf. Move, Slide and MoveSpecial each drop tiny
 * step components and then call HitWorld. HitWorld runs HitModel and ClipToHull on every model
 * whose padded bounds overlap the move's box, keeps the nearest hit, and pulls the end point back
 * with PlaneHit. Slide repeats this, projecting the leftover motion onto the hit plane and then
 * onto the crease it forms with the previous plane, until the pass limit is passed. Each model is
 * tested in its own space through ToModelSpace and FromModelSpace, so every returned point is in
 * world space.
 */
namespace QUAVIRA.Core.Collision;

/// <summary>
/// The walk over a baked <see cref="CollisionHull"/> a body uses to move: the plain move,
/// the slide along what it hits in at most a few passes, and the special move.
/// </summary>
public sealed class BspMover
{
    /// <summary>
    /// These are plane-index sentinels, and real plane indices are zero or more. NoPlane means
    /// nothing was hit, and StartPlane means the first leaf reached was already blocking, so no
    /// plane was crossed to enter it.
    /// </summary>
    public const int NoPlane = -2;
    public const int StartPlane = -1;

    /// <summary>
    /// IgnoreSmall drops any step component whose magnitude does not exceed this.
    /// </summary>
    const double SmallestStep = 0.04;
    public const double PlaneThickness = 0.0001;
    /// <summary>
    /// This is the gap (1/32) kept between a stopped or slid point and the plane it touched.
    /// </summary>
    const float PlaneStandOff = 0.03125f;
    /// <summary>
    /// When SlideRules.CorrectSlopes is set, floors whose normal Y is nearer zero than this count
    /// as steep.
    /// </summary>
    const double SteepHeight = 0.2;
    /// <summary>
    /// Slide returns on a hit once pass exceeds this, so at most two slides follow hits: one along
    /// the plane, then one along the crease.
    /// </summary>
    const int LastSlidingPass = 1;
    /// <summary>
    /// Range starts its min and max from this seed and then widens them by both ends of the move.
    /// </summary>
    const float EmptyBoxReach = 99999f;

    /// <summary>
    /// Hull sizes are indexed by hullNumber, and MovePadding is added to each move's box.
    /// </summary>
    ClipHullSizes sizes;

    public BspMover(CollisionHull hull, PlacedModel[] models, ClipHullSizes sizes)
    {
        this.sizes = sizes;
        this.Hull = hull;
        this.Models = models;
    }

    public CollisionHull Hull { get; }
    public PlacedModel[] Models { get; }

    /// <summary>
    /// Makes a single straight move with no sliding. The returned normal faces the side the move
    /// came from, and Floor and Wall are judged from it. The stop mode applies only until some
    /// model reports a hit (see HitWorld).
    /// </summary>
    public MoveResult Move(
        Vec3 from,
        Vec3 to,
        int hullNumber,
        int skipModel = -1,
        IHullVisitor visitor = null,
        HullStop stop = HullStop.Solid)
    {
        // For example, a step of (0.03, 1, -0.05) becomes (0, 1, -0.05). If every component is
        // dropped, the body stays at from.
        var wanted = IgnoreSmall(VectorMath.Delta(from, to));
        if (wanted == new Vec3())
            return new MoveResult(MoveFlags.None, from, NoPlane, StartPlane, false, new Vec3());

        var end = VectorMath.Sum(from, wanted);
        int plane = HitWorld(
            from,
            ref end,
            hullNumber,
            skipModel,
            stop,
            visitor,
            out int hitModel,
            out bool fromBehind);

        if (plane == StartPlane)
            return new MoveResult(MoveFlags.StartedInSolid, from, plane, StartPlane, false, new Vec3());
        if (plane == NoPlane)
            return new MoveResult(MoveFlags.None, end, plane, StartPlane, false, new Vec3());

        var normal = Hull.Planes[plane].Normal;
        var flags = MoveFlags.Hit;
        // Floor means the plane faces up toward the body: a positive Y seen from the front, or a
        // negative Y when the plane is crossed from behind.
        if (fromBehind ? X87.Above(0, normal.Y) : X87.Below(0, normal.Y))
            flags |= MoveFlags.Floor;
        if (normal.Y == 0)
            flags |= MoveFlags.Wall;
        return new MoveResult(flags, end, plane, hitModel, fromBehind,
            fromBehind ? VectorMath.Negated(normal) : normal);
    }

    /// <summary>
    /// Moves the body, and on each hit slides the rest of the step: first along the hit plane, then
    /// along the crease that plane forms with the previous one. Flags accumulate over all passes.
    /// Passes in the result counts hits, while pass counts slides and can jump ahead when a steep
    /// slope holds the body down, which makes the next hit final.
    /// </summary>
    public SlideResult Slide(
        Vec3 from,
        Vec3 to,
        int hullNumber,
        SlideRules rules,
        IHullVisitor visitor = null)
    {
        MoveFlags flags = new MoveFlags();
        var result = new SlideResult(flags, from, to, NoPlane, StartPlane, false, new Vec3(), NoPlane, 0);
        var avoid = new Vec3();
        int crease = NoPlane;
        int pass = 0;

        while (true)
        {
            var wanted = IgnoreSmall(VectorMath.Delta(from, to));
            if (wanted == new Vec3())
                return result with { Flags = flags, From = from, To = from };

            // blockedAt keeps the unclipped target, and its leftover beyond the hit is what gets
            // slid; HitWorld clips to.
            var blockedAt = to = VectorMath.Sum(from, wanted);
            int plane = HitWorld(
                from,
                ref to,
                hullNumber,
                rules.SkipModel,
                HullStop.Solid,
                visitor,
                out int hitModel,
                out bool fromBehind);

            if (plane == StartPlane)
                return result with { Flags = flags | MoveFlags.StartedInSolid, From = from, To = from };
            if (plane == NoPlane)
                return result with { Flags = flags, From = from, To = to };

            var normal = Hull.Planes[plane].Normal;
            bool steep;
            flags |= HitFlags(normal, fromBehind, rules.CorrectSlopes, out steep, out bool isFloor);
            if (Models[hitModel].Moves)
                flags |= MoveFlags.HitMovingModel;

            result = result with
            {
                HitPlane = plane,
                HitModel = hitModel,
                FromBehind = fromBehind,
                Normal = fromBehind ? VectorMath.Negated(normal) : normal,
                FloorPlane = isFloor ? plane : result.FloorPlane,
                Passes = result.Passes + 1,
            };
            // Stops at the clipped point on the third hit, or on the second hit after a held-down
            // slide.
            if (pass > LastSlidingPass)
                return result with { Flags = flags, From = from, To = to };

            // Sliding runs in the hit model's space so plane normals and distances apply directly.
            // Afterwards from becomes the clipped point and to becomes the slid target.
            var model = Models[hitModel];
            var start = ToModelSpace(model, blockedAt);
            var end = ToModelSpace(model, to);
            var slid = pass == 0
                ? SlideOnPlane(Hull.Planes[plane], start, end, rules, steep, ref avoid, ref flags, ref pass)
                : SlideOnCrease(normal, Hull.Planes[crease].Normal, start, end, rules, steep, avoid, ref flags);

            from = FromModelSpace(model, end);
            to = FromModelSpace(model, slid);
            // The plane just slid along becomes the crease partner for the next pass.
            crease = plane;
            pass++;
        }
    }

    /// <summary>
    /// Makes a straight move like Move, but with no visitor and always stopping on solid. It also
    /// reports the requested step after small components are dropped, and reports the hit plane
    /// only when that plane counts as a floor.
    /// </summary>
    public SpecialMoveResult MoveSpecial(Vec3 from, Vec3 to, int hullNumber, SlideRules rules)
    {
        var wanted = IgnoreSmall(VectorMath.Delta(from, to));
        if (wanted == new Vec3())
            return new SpecialMoveResult(MoveFlags.None, from, null, NoPlane);

        to = VectorMath.Sum(from, wanted);
        var made = VectorMath.Delta(from, to);
        int plane = HitWorld(
            from,
            ref to,
            hullNumber,
            rules.SkipModel,
            HullStop.Solid,
            null,
            out int _,
            out bool fromBehind);

        if (plane == StartPlane)
            return new SpecialMoveResult(
                MoveFlags.StartedInSolid,
                new Vec3(X87.LoadStore(from.X), X87.LoadStore(from.Y), X87.LoadStore(from.Z)),
                made,
                NoPlane);
        if (plane == NoPlane)
            return new SpecialMoveResult(MoveFlags.None, to, made, NoPlane);

        var normal = Hull.Planes[plane].Normal;
        var flags = HitFlags(normal, fromBehind, rules.CorrectSlopes, out bool _, out bool isFloor);
        return new SpecialMoveResult(flags, to, made, isFloor ? plane : NoPlane);
    }

    /// <summary>
    /// Steep is only set on floors. With correctSlopes, a front-facing normal with Y = 0.1 gives
    /// Floor and Steep, while Y = 0.5 gives Floor alone; the limit is mirrored for hits from
    /// behind.
    /// </summary>
    static MoveFlags HitFlags(Vec3 normal, bool fromBehind, bool correctSlopes, out bool steep, out bool isFloor)
    {
        var flags = MoveFlags.Hit;
        steep = false;
        isFloor = fromBehind ? X87.Above(0, normal.Y) : X87.Below(0, normal.Y);
        if (isFloor)
        {
            flags |= MoveFlags.Floor;
            steep = correctSlopes && (fromBehind ? X87.Above(normal.Y, -SteepHeight) : X87.Below(normal.Y, SteepHeight));
            if (steep)
                flags |= MoveFlags.Steep;
        }

        if (normal.Y == 0)
            flags |= MoveFlags.Wall;
        return flags;
    }

    /// <summary>
    /// wanted is the unclipped target and to is the clipped stop point, both in model space. The
    /// target is pushed back across the plane to PlaneStandOff on the side the move came from.
    /// </summary>
    static Vec3 SlideOnPlane(
        HullPlane plane,
        Vec3 wanted,
        Vec3 to,
        SlideRules rules,
        bool steep,
        ref Vec3 flatPlane,
        ref MoveFlags flags,
        ref int pass)
    {
        // With FlatPlanes, sloped planes are replaced by an upright plane through the stop point,
        // so the slide cannot climb. The plane used is kept in flatPlane for the crease pass.
        if (rules.FlatPlanes)
        {
            var flat = FlatIfSloped(plane.Normal, plane.Distance, to, out float distance);
            flatPlane = flat;
            return VectorMath.Sum(
                VectorMath.Scale(flat, PushOff(wanted, flat, distance)),
                wanted);
        }

        var onSlope = VectorMath.Sum(
            VectorMath.Scale(plane.Normal, PushOff(wanted, plane.Normal, plane.Distance)),
            wanted);
        // The slide on a steep slope must not lift the body above its stop height. If it would,
        // the slide is redone along the slope's horizontal line, and pass is bumped so the next
        // hit ends Slide.
        if (!steep || !X87.Above(onSlope.Y, to.Y))
            return onSlope;

        flags |= MoveFlags.SlideHeldDown;
        pass++;
        // Crossing the normal with its level part gives a horizontal direction that lies in the
        // plane.
        var flatLevel = VectorMath.Normalized(WithoutHeight(plane.Normal));
        return AlongLine(VectorMath.Normalized(VectorMath.Cross(plane.Normal, flatLevel)), wanted, to);
    }

    /// <summary>
    /// On the second slide, motion is kept only along the line where the current plane meets the
    /// previous one, measured from the stop point to. flatPlane is the flattened plane chosen on
    /// the first pass.
    /// </summary>
    static Vec3 SlideOnCrease(
        Vec3 normal,
        Vec3 lastNormal,
        Vec3 wanted,
        Vec3 to,
        SlideRules rules,
        bool steep,
        Vec3 flatPlane,
        ref MoveFlags flags)
    {
        if (rules.FlatPlanes)
        {
            var flatAlong = VectorMath.Normalized(VectorMath.Cross(FlatIfSloped(normal, 0, to, out float _), flatPlane));
            var flatWalked = VectorMath.Scale(flatAlong, Along(flatAlong, wanted, to));
            // Height is dropped from the walked step, so flat-plane crease slides stay level.
            flatWalked.Y = 0;
            return VectorMath.Sum(to, flatWalked);
        }

        var along = VectorMath.Scale(
            VectorMath.Normalized(VectorMath.Cross(normal, lastNormal)),
            Along(VectorMath.Normalized(VectorMath.Cross(normal, lastNormal)), wanted, to));
        if (!steep)
            return VectorMath.Sum(to, along);

        var onSlope = VectorMath.Sum(along, to);
        // On a steep floor, the crease slide is kept only if it does not rise. Otherwise it
        // follows the cross of the current normal's level part with the previous normal.
        if (!X87.Above(onSlope.Y, to.Y))
            return onSlope;

        flags |= MoveFlags.SlideHeldDown;
        return AlongLine(
            VectorMath.Normalized(VectorMath.Cross(
                VectorMath.Normalized(WithoutHeight(normal)), lastNormal)),
            wanted,
            to);
    }

    /// <summary>
    /// A normal with Y of 1 or more, or -1 or less, is a pure floor or ceiling and is kept along
    /// with its distance. Any other plane becomes upright through to; for example, normal (0.6,
    /// 0.8, 0) becomes (1, 0, 0) with distance to.X.
    /// </summary>
    static Vec3 FlatIfSloped(Vec3 normal, float distance, Vec3 to, out float flatDistance)
    {
        flatDistance = distance;
        if (X87.AboveOrEqual(normal.Y, 1) || !X87.Above(normal.Y, -1))
            return normal;

        var flat = VectorMath.Normalized(WithoutHeight(normal));
        flatDistance = (float)VectorMath.Dot(to, flat);
        return flat;
    }

    static Vec3 WithoutHeight(Vec3 normal)
    {
        var level = normal;
        level.Y = 0;
        return level;
    }

    /// <summary>
    /// Returns the signed distance along normal that moves point onto the plane, lengthened by
    /// PlaneStandOff so the point ends just past it. For example, normal (0,1,0), distance 0 and
    /// point Y -0.5 give 0.53125, which leaves the point at Y 0.03125.
    /// </summary>
    static float PushOff(Vec3 point, Vec3 normal, float distance)
    {
        var across = (float)-(VectorMath.Dot(point, normal) - distance);
        return across + (X87.Above(0, across) ? -PlaneStandOff : PlaneStandOff);
    }

    /// <summary>
    /// Gives how far wanted lies past to along direction; AlongLine moves to by that much, keeping
    /// only that component of the leftover motion.
    /// </summary>
    static float Along(Vec3 direction, Vec3 wanted, Vec3 to) =>
        (float)(VectorMath.Dot(wanted, direction) - VectorMath.Dot(to, direction));

    static Vec3 AlongLine(Vec3 direction, Vec3 wanted, Vec3 to) =>
        VectorMath.Sum(to, VectorMath.Scale(direction, Along(direction, wanted, to)));

    static Vec3 IgnoreSmall(Vec3 step) =>
        new Vec3(IgnoreSmall(step.X), IgnoreSmall(step.Y), IgnoreSmall(step.Z));

    static float IgnoreSmall(float value) =>
        X87.Above(X87.Abs(value), SmallestStep) ? value : 0;

    /// <summary>
    /// Tests each model, except skipModel, whose bounds grown by the hull size overlap the move's
    /// padded box. A started-in-solid result from any model ends the search at once. A hit is kept
    /// only if it is strictly nearer, by squared distance, than the whole move and than every
    /// earlier hit, so ties keep the lower-numbered model. On a real hit, end is moved back to
    /// PlaneStandOff short of the plane.
    /// </summary>
    int HitWorld(
        Vec3 from,
        ref Vec3 end,
        int hullNumber,
        int skipModel,
        HullStop stop,
        IHullVisitor visitor,
        out int hitModel,
        out bool fromBehind)
    {
        hitModel = -1;
        fromBehind = false;
        var box = MoveBox(from, end, sizes.MovePadding);
        float best = (float)VectorMath.LengthSquared(VectorMath.Delta(from, end));
        if (best == 0)
            return NoPlane;

        int plane = NoPlane;
        for (int model = 0; model < Models.Length; model++)
        {
            if (model == skipModel || !ModelInBox(Models[model], box, sizes[hullNumber]))
                continue;

            int hit = HitModel(model, hullNumber, from, end, out var modelAt, visitor, stop);
            if (hit == StartPlane)
                return StartPlane;
            if (hit == NoPlane)
                continue;

            // After any model reports a hit, later models are tested only for solid, whatever stop
            // was passed in.
            stop = HullStop.Solid;
            double distance = VectorMath.LengthSquared(VectorMath.Delta(from, modelAt));
            if (!X87.Below(distance, best))
                continue;

            best = (float)distance;
            hitModel = model;
            plane = hit;
        }

        if (plane >= 0)
            end = PlaneHit(hitModel, Hull.Planes[plane], from, end, out fromBehind);
        return plane;
    }

    /// <summary>
    /// Builds the box covering both ends of the move on each axis, grown by padding's mins and
    /// maxs.
    /// </summary>
    public static HullBox MoveBox(Vec3 from, Vec3 to, HullBox padding)
    {
        var (minX, maxX) = Range(from.X, to.X);
        var (minY, maxY) = Range(from.Y, to.Y);
        var (minZ, maxZ) = Range(from.Z, to.Z);
        return new HullBox(
            VectorMath.Sum(padding.Mins, new Vec3(minX, minY, minZ)),
            VectorMath.Sum(padding.Maxs, new Vec3(maxX, maxY, maxZ)));
    }

    static (float, float) Range(float a, float b)
    {
        float min = EmptyBoxReach;
        float max = -EmptyBoxReach;
        Widen(a, ref min, ref max);
        Widen(b, ref min, ref max);
        return (min, max);
    }

    static void Widen(float value, ref float min, ref float max)
    {
        if (X87.Below(value, min))
            min = value;
        if (X87.Above(value, max))
            max = value;
    }

    /// <summary>
    /// Moves the model's bounds by its origin, grows them by the hull size, and tests overlap on
    /// all three axes; touching faces count as overlapping.
    /// </summary>
    public static bool ModelInBox(PlacedModel model, HullBox box, HullBox hullSize)
    {
        var modelMin = VectorMath.Sum(hullSize.Mins, VectorMath.Sum(model.Mins, model.Origin));
        var modelMax = VectorMath.Sum(hullSize.Maxs, VectorMath.Sum(model.Maxs, model.Origin));

        return AxisReaches(modelMin.X, modelMax.X, box.Mins.X, box.Maxs.X)
            && AxisReaches(modelMin.Y, modelMax.Y, box.Mins.Y, box.Maxs.Y)
            && AxisReaches(modelMin.Z, modelMax.Z, box.Mins.Z, box.Maxs.Z);
    }

    static bool AxisReaches(float min, float max, float boxMin, float boxMax) =>
        X87.AboveOrEqual(max, boxMin) && X87.BelowOrEqual(min, boxMax);

    /// <summary>
    /// Clips the segment against one model's tree for hullNumber in that model's space, and hull 0
    /// walks the draw tree. Returns the plane crossed into the first stopping leaf, StartPlane if
    /// the start already lies in one, or NoPlane. hit is the world-space point where that leaf was
    /// entered.
    /// </summary>
    public int HitModel(
        int model,
        int hullNumber,
        Vec3 from,
        Vec3 to,
        out Vec3 hit,
        IHullVisitor visitor = null,
        HullStop stop = HullStop.Solid)
    {
        var placed = Models[model];
        var start = ToModelSpace(placed, from);
        var end = ToModelSpace(placed, to);

        var found = new HullHit();
        var walk = new HullWalk(hullNumber == 0, stop, visitor);
        ClipToHull(walk, (short)Hull.HeadNodes[model][hullNumber], start, end, StartPlane, ref found);

        hit = new Vec3();
        if (!found.Found)
            return NoPlane;

        hit = FromModelSpace(placed, found.Point);
        return found.Plane;
    }

    /// <summary>
    /// Walks the BSP tree recursively, visiting the part of the segment nearer start first, so the
    /// first stopping leaf found is the nearest one. Once hit.Found is set, every later branch is
    /// cut off. plane is the plane crossed to reach this piece of the segment, and the visitor
    /// still sees each node entered after a hit.
    /// </summary>
    void ClipToHull(
        HullWalk walk,
        short node,
        Vec3 start,
        Vec3 end,
        int plane,
        ref HullHit hit)
    {
        walk.Visitor?.Visit(node, plane, start, end);
        if (hit.Found)
            return;

        if (node < 0)
        {
            // Negative node numbers are leaves. In the draw tree their bitwise complement indexes
            // LeafContents (-1 gives 0); in clip trees the number is the contents itself.
            if (Stops(walk.Stop, walk.DrawTree ? Hull.LeafContents[~node] : node))
                hit = new HullHit { Found = true, Plane = plane, Point = start };
            return;
        }

        var found = (walk.DrawTree ? Hull.DrawNodes : Hull.Nodes)[node];
        var planeHit = Hull.Planes[found.Plane];
        Vec3 cross;
        switch (HullQueries.Split(start, end, planeHit, out cross, PlaneThickness))
        {
            case SegmentSplit.InFront:
                ClipToHull(walk, found.Front, start, end, plane, ref hit);
                break;
            case SegmentSplit.Behind:
                ClipToHull(walk, found.Back, start, end, plane, ref hit);
                break;
            // The far half starts at the crossing point and is entered through this node's plane,
            // which is the plane a hit there reports.
            case SegmentSplit.CrossesFromFront:
                ClipToHull(walk, found.Front, start, cross, plane, ref hit);
                ClipToHull(walk, found.Back, cross, end, found.Plane, ref hit);
                break;
            case SegmentSplit.CrossesFromBehind:
                ClipToHull(walk, found.Back, start, cross, plane, ref hit);
                ClipToHull(walk, found.Front, cross, end, found.Plane, ref hit);
                break;
        }
    }

    /// <summary>
    /// NotOpen stops at any leaf that is not Empty, Solid stops only at Solid, and AirOrSolid stops
    /// at Solid or Empty.
    /// </summary>
    static bool Stops(HullStop stop, int contents) =>
        stop == HullStop.NotOpen
            ? contents != CollisionHull.Empty
            : contents == CollisionHull.Solid || (stop == HullStop.AirOrSolid && contents == CollisionHull.Empty);

    /// <summary>
    /// Returns the world-space point on the segment PlaneStandOff short of plane, on start's side,
    /// and sets fromBehind when start is not strictly in front. For example, normal (0,1,0),
    /// distance 0, start Y 1 and end Y -1 give fraction (0.03125 - 1) / (-2) = 0.484375, which puts
    /// the point at Y 0.03125.
    /// </summary>
    public Vec3 PlaneHit(int model, HullPlane plane, Vec3 from, Vec3 to, out bool fromBehind)
    {
        var placed = Models[model];
        var start = ToModelSpace(placed, from);
        var end = ToModelSpace(placed, to);
        var side = VectorMath.Dot(start, plane.Normal);
        fromBehind = !X87.Below(0, side - plane.Distance);

        double backFrom = (float)side;
        double frontFrom = (float)VectorMath.Dot(end, plane.Normal);
        float fraction = (float)((plane.Distance
            + (double)(fromBehind ? -PlaneStandOff : PlaneStandOff)
            - backFrom) / (frontFrom - backFrom));

        return FromModelSpace(placed, VectorMath.Sum(VectorMath.Scale(VectorMath.Delta(start, end), fraction), start));
    }

    /// <summary>
    /// An unturned model just subtracts its origin. A turned model rotates the point about Pivot by
    /// the transpose of Turn, which undoes Turn when Turn is a pure rotation. FromModelSpace
    /// reverses this.
    /// </summary>
    internal static Vec3 ToModelSpace(PlacedModel model, Vec3 point)
    {
        if (!model.Turns)
            return VectorMath.Delta(model.Origin, point);

        var local = VectorMath.Delta(model.Pivot, point);
        return VectorMath.Sum(VectorMath.Rotate(local, model.Turn.Transposed()), model.Pivot);
    }

    static Vec3 FromModelSpace(PlacedModel model, Vec3 point)
    {
        if (!model.Turns)
            return VectorMath.Sum(model.Origin, point);

        var local = VectorMath.Delta(model.Pivot, point);
        return VectorMath.Sum(VectorMath.Rotate(local, model.Turn), model.Pivot);
    }

    /// <summary>
    /// DrawTree picks DrawNodes and LeafContents over Nodes, and it is set only for hull 0.
    /// </summary>
    readonly record struct HullWalk(bool DrawTree, HullStop Stop, IHullVisitor Visitor);
    /// <summary>
    /// ClipToHull latches this: once Found is set, Plane and Point are not overwritten.
    /// </summary>
    struct HullHit
    {
        public bool Found;
        public int Plane;
        public Vec3 Point;
    }
}
public readonly record struct HullPlane(Vec3 Normal, float Distance);
/// <summary>
/// Front and Back are child node indices, or leaves when negative.
/// </summary>
public readonly record struct HullNode(int Plane, short Front, short Back);
public sealed class CollisionHull
{
    /// <summary>
    /// These are leaf contents codes, which in the clip trees are the negative child numbers
    /// themselves.
    /// </summary>
    public const short Empty = -1;
    public const short Solid = -2;

    public CollisionHull(
        HullPlane[] planes,
        HullNode[] nodes,
        int[][] headNodes,
        HullNode[] drawNodes,
        int[] leafContents)
    {
        this.Planes = planes;
        this.Nodes = nodes;
        this.HeadNodes = headNodes;
        this.DrawNodes = drawNodes;
        this.LeafContents = leafContents;
    }

    public HullPlane[] Planes { get; }
    public HullNode[] Nodes { get; }
    /// <summary>
    /// Holds the root node for each model and hull as HeadNodes[model][hullNumber], with one row
    /// per model.
    /// </summary>
    public int[][] HeadNodes { get; }
    public HullNode[] DrawNodes { get; }
    public int[] LeafContents { get; }
    public int ModelCount => HeadNodes.Length;
}
public readonly record struct HullBox(Vec3 Mins, Vec3 Maxs);
