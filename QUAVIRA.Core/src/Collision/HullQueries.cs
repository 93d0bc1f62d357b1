namespace QUAVIRA.Core.Collision;

/// <summary>The solid-region queries over a <see cref="CollisionHull"/>: the leaf a point falls
/// in, and how far a straight move gets before it would enter solid material.</summary>
public static class HullQueries
{
    /// <summary>
    /// The stopped end is placed this far short of the plane it met, on the same side as the start.
    /// </summary>
    private const float StopOffset = 0.01f;
    /// <summary>
    /// Points within this distance of a plane count as lying on it.
    /// </summary>
    private const double PlaneThickness = 0.001;

    /// <summary>The distance a query reports when the move completes without meeting the
    /// hull.</summary>
    public const float NoCollisionDistance = 999999F;

    private const int PlaneFront = 0;
    private const int PlaneBehind = 1;
    private const int PlaneOn = 2;

    /// <summary>Whether the point lies strictly on the front side of the plane.</summary>
    public static bool IsInFront(Vec3 point, HullPlane plane) =>
        X87.Below(0.0, VectorMath.PlaneSide(point, plane));

    /// <summary>The contents of the leaf the point falls in, walking from the given head node:
    /// the first negative child reached.</summary>
    public static short ContentsAt(CollisionHull hull, int headNode, Vec3 point)
    {
        // Non-negative indices are nodes and negative ones are leaves. The first negative index
        // reached is returned as the contents.
        short index = (short)headNode;
        while (index >= 0)
        {
            HullNode node = hull.Nodes[index];
            HullPlane plane = hull.Planes[node.Plane];
            index = IsInFront(point, plane) ? node.Front : node.Back;
        }

        return index;
    }

    /// <summary>The leaf the point falls in within the model's draw tree, with the same
    /// negative-index encoding as <see cref="ContentsAt" />; returns the leaf number.</summary>
    public static int DrawLeafAt(CollisionHull hull, Vec3 point)
    {
        // The draw tree is always walked from node 0, whatever the model.
        short index = 0;
        while (index >= 0)
        {
            HullNode node = hull.DrawNodes[index];
            HullPlane plane = hull.Planes[node.Plane];
            index = IsInFront(point, plane) ? node.Front : node.Back;
        }

        // The complement turns leaf -1 into 0 and leaf -2 into 1.
        return ~(int)index;
    }

    /// <summary>Whether the point is clear of solid material inside the model's main tree, the
    /// second of its head nodes.</summary>
    public static bool IsValidPoint(CollisionHull hull, int model, Vec3 point) =>
        ContentsAt(hull, hull.HeadNodes[model][1], point) == -1;

    /// <summary>Whether the point is clear of solid material inside the chosen hull's own tree,
    /// the hull number held between 1 and 2; false for a model past the hull's models.</summary>
    public static bool IsValidPointInHull(CollisionHull hull, int model, int hullNumber, Vec3 point)
    {
        if (model >= hull.ModelCount)
        {
            return false;
        }

        // Clamps the hull number into 1..2. For example, 0 reads the tree at 1 and 5 reads the
        // tree at 2.
        short head = (short)hull.HeadNodes[model][hullNumber < 1 ? 1 : hullNumber > 2 ? 2 : hullNumber];
        return ContentsAt(hull, head, point) == -1;
    }

    /// <summary>Which side or sides of the plane the segment lies on.</summary>
    public static SegmentSplit Split(Vec3 start, Vec3 end, HullPlane plane, out Vec3 cut,
        double thickness = PlaneThickness)
    {
        double fromStart = VectorMath.PlaneSide(start, plane);
        double fromEnd = VectorMath.PlaneSide(end, plane);
        int startPlace = Place(fromStart, thickness);
        int endPlace = Place(fromEnd, thickness);
        cut = default;
        // A segment with neither end strictly in front counts as behind, including one lying
        // wholly within the plane's thickness. SplitForSight makes the opposite choice.
        if (startPlace != PlaneFront && endPlace != PlaneFront)
        {
            return SegmentSplit.Behind;
        }

        if (startPlace != PlaneBehind && endPlace != PlaneBehind)
        {
            return SegmentSplit.InFront;
        }

        // Only reached with one end in front and the other behind. Both distances are rounded to
        // single precision before the divide. For example, start 3 in front and end 1 behind give
        // t = 3 / (3 + 1) = 0.75.
        double t = (double)(float)fromStart / ((double)(float)fromStart - (float)fromEnd);
        cut = VectorMath.Sum(start, VectorMath.Scale(VectorMath.Delta(start, end), (float)t));
        return startPlace != PlaneBehind ? SegmentSplit.CrossesFromFront : SegmentSplit.CrossesFromBehind;
    }

    /// <summary>Which side or sides of the plane the segment lies on for a line-of-sight test:
    /// the in-front test comes before the behind test, so a segment lying within the plane's
    /// thickness counts as in front.</summary>
    public static SegmentSplit SplitForSight(Vec3 start, Vec3 end, HullPlane plane, out Vec3 cut,
        double thickness)
    {
        double fromStart = VectorMath.PlaneSide(start, plane);
        double fromEnd = VectorMath.PlaneSide(end, plane);
        int startPlace = Place(fromStart, thickness);
        int endPlace = Place(fromEnd, thickness);
        cut = default;
        if (startPlace != PlaneBehind && endPlace != PlaneBehind)
        {
            return SegmentSplit.InFront;
        }

        if (startPlace != PlaneFront && endPlace != PlaneFront)
        {
            return SegmentSplit.Behind;
        }

        double t = (double)(float)fromStart / ((double)(float)fromStart - (float)fromEnd);
        cut = VectorMath.Sum(start, VectorMath.Scale(VectorMath.Delta(start, end), (float)t));
        return startPlace != PlaneBehind ? SegmentSplit.CrossesFromFront : SegmentSplit.CrossesFromBehind;
    }

    /// <summary>
    /// Front beyond +thickness, behind beyond -thickness, and on the plane in between.
    /// </summary>
    private static int Place(double side, double thickness)
    {
        if (X87.Above(side, thickness))
        {
            return PlaneFront;
        }

        return !X87.Below(side, -thickness) ? PlaneOn : PlaneBehind;
    }

    /// <summary>Whether the move from start to end reaches a solid region before it ends, cutting
    /// end back to just short of the plane it met when it does.</summary>
    public static bool StopAtCollision(CollisionHull hull, int model, Vec3 start, ref Vec3 end,
        SegmentTrace trace)
    {
        trace.Reset();
        // A start already inside solid reports no stop and leaves end as given.
        if (!IsValidPoint(hull, model, start))
        {
            return false;
        }

        // The walk uses the main tree, as IsValidPoint does. The -1 plane numbers stand for the
        // move's own endpoints.
        Trace(hull, (short)hull.HeadNodes[model][1], start, end, -1, -1, start, trace);
        // A hit whose piece began at the move's start has no plane to stop at, so end is left
        // unchanged.
        if (!trace.Hit || trace.HitPlane < 0)
        {
            return false;
        }

        HullPlane plane = hull.Planes[trace.HitPlane];
        double startDistance = VectorMath.Dot(start, plane.Normal);
        // The sign of the offset follows the side the start is on, so the new end stays on the
        // start's side.
        float offset = X87.Below(0.0, startDistance - plane.Distance) ? StopOffset : -StopOffset;
        double b = (float)startDistance;
        // Worked example with plane distance 10, start 0 and end 20 along the normal: the start is
        // behind, so the offset is -0.01. That gives frac = 9.99 / 20 = 0.4995, and the end lands
        // at 9.99.
        float resultFrac = (float)(((double)plane.Distance + offset - b) /
                                   (VectorMath.Dot(end, plane.Normal) - b));
        end = VectorMath.Sum(VectorMath.Scale(VectorMath.Delta(start, end), resultFrac), start);
        return true;
    }

    /// <summary>The distance from start to where the move stops together with whether it met the
    /// hull; <see cref="NoCollisionDistance" /> when it did not.</summary>
    public static float ModelCollisionDistance(CollisionHull hull, int model, Vec3 start, Vec3 end,
        SegmentTrace trace, out bool hit)
    {
        // end is a copy here, so the caller's end is never moved. The distance is measured to the
        // cut point.
        hit = StopAtCollision(hull, model, start, ref end, trace);
        if (!hit)
        {
            return NoCollisionDistance;
        }

        return (float)VectorMath.Magnitude(VectorMath.Delta(start, end));
    }

    private static void Trace(CollisionHull hull, short node, Vec3 start, Vec3 end, int startPlane, int endPlane,
        Vec3 wholeStart, SegmentTrace trace)
    {
        // Once any piece reaches solid, every remaining branch returns at once, so only the first
        // hit's plane is kept.
        if (trace.Hit)
        {
            return;
        }

        if (node < 0)
        {
            if (node == ~(int)LeafContents.Solid)
            {
                // The plane a piece begins on is the one it entered the solid leaf through.
                trace.HitPlane = startPlane;
                trace.Hit = true;
            }

            return;
        }

        HullNode current = hull.Nodes[node];
        HullPlane plane = hull.Planes[current.Plane];
        SegmentSplit split = Split(start, end, plane, out Vec3 cut);
        if (split == SegmentSplit.InFront)
        {
            Trace(hull, current.Front, start, end, startPlane, endPlane, wholeStart, trace);
            return;
        }

        if (split == SegmentSplit.Behind)
        {
            Trace(hull, current.Back, start, end, startPlane, endPlane, wholeStart, trace);
            return;
        }

        SegmentPiece first;
        SegmentPiece second;
        if (split == SegmentSplit.CrossesFromFront)
        {
            // first is always the part in front of the plane and second the part behind it,
            // whichever way the move crosses.
            first = new SegmentPiece(start, cut, startPlane, current.Plane);
            second = new SegmentPiece(cut, end, current.Plane, endPlane);
        }
        else
        {
            first = new SegmentPiece(cut, end, current.Plane, endPlane);
            second = new SegmentPiece(start, cut, startPlane, current.Plane);
        }

        trace.AddPair(first, second);
        // The side holding the whole move's start is walked first, so pieces nearer the start are
        // tested before those farther along.
        if (IsInFront(wholeStart, plane))
        {
            Trace(hull, current.Front, first.Start, first.End, first.StartPlane, first.EndPlane, wholeStart, trace);
            Trace(hull, current.Back, second.Start, second.End, second.StartPlane, second.EndPlane, wholeStart, trace);
        }
        else
        {
            Trace(hull, current.Back, second.Start, second.End, second.StartPlane, second.EndPlane, wholeStart, trace);
            Trace(hull, current.Front, first.Start, first.End, first.StartPlane, first.EndPlane, wholeStart, trace);
        }
    }
}
