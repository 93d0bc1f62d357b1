using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// A walk over a leaf's footprint planes that tells whether a segment enters solid space: a part in
/// front of any plane is open, a part behind every plane is solid. Points within Thickness of a plane
/// count as on it.
/// </summary>
public sealed class Footprint
{
    /// <summary>The planes' thickness tolerance.</summary>
    private const double Thickness = 1e-4;

    /// <summary>The walk's children are a plane-array index, Open, or Solid.</summary>
    private const int Open = -1;
    private const int Solid = -2;

    /// <summary>The walk's first plane is -1 - no plane crossed yet.</summary>
    private const int StartPlane = -1;

    private const int InFront = 0;
    private const int Behind = 1;
    private const int OnPlane = 2;

    public Footprint(HullPlane[] planes)
    {
        Planes = planes;
    }

    /// <summary>The footprint's planes, walked in order.</summary>
    public HullPlane[] Planes { get; }

    /// <summary>Whether the segment enters the solid region through one of the planes.</summary>
    public bool Stops(Vec3 from, Vec3 to)
    {
        (bool Met, int Plane) hit = (false, StartPlane);
        // The walk starts at plane 0 with no entry plane recorded.
        Clip(from, to, StartPlane, 0, ref hit);
        // Solid reached without crossing any plane means the segment started inside; that does not
        // count as a stop.
        return hit.Met && hit.Plane >= 0;
    }

    private void Clip(Vec3 tip, Vec3 toes, int plane, int node, ref (bool, int) hit)
    {
        // The first solid hit ends the walk, and every later part is skipped.
        if (hit.Item1)
        {
            return;
        }

        if (node < 0)
        {
            if (node == Solid)
            {
                hit = (true, plane);
            }

            return;
        }

        int inFront = Open;
        // Behind a plane the walk moves to the next plane, and behind the last one is solid. In
        // front of any plane is open, so solid needs every plane behind.
        int behind = node == Planes.Length - 1 ? Solid : node + 1;
        switch (Split(Planes[node], tip, toes, out Vec3 cut))
        {
            case SegmentSplit.InFront:
                Clip(tip, toes, plane, inFront, ref hit);
                break;
            case SegmentSplit.Behind:
                Clip(tip, toes, plane, behind, ref hit);
                break;
            // The front part is tested first. The part behind records this node as the plane it
            // entered through.
            case SegmentSplit.CrossesFromFront:
                Clip(tip, cut, plane, inFront, ref hit);
                Clip(cut, toes, node, behind, ref hit);
                break;
            // The part after the cut is in front and therefore open, so this node is never
            // recorded as an entry.
            case SegmentSplit.CrossesFromBehind:
                Clip(tip, cut, plane, behind, ref hit);
                Clip(cut, toes, node, inFront, ref hit);
                break;
        }
    }

    private static SegmentSplit Split(HullPlane plane, Vec3 tip, Vec3 toes, out Vec3 cut)
    {
        cut = default;
        double tipSide = VectorMath.PlaneSide(tip, plane);
        double toesSide = VectorMath.PlaneSide(toes, plane);
        int tipOn = Where(tipSide);
        int toesOn = Where(toesSide);
        // A segment lying entirely within Thickness of the plane counts as in front.
        if (tipOn != Behind && toesOn != Behind)
        {
            return SegmentSplit.InFront;
        }

        // One end on the plane and the other behind counts as wholly behind, with no cut.
        if (tipOn != InFront && toesOn != InFront)
        {
            return SegmentSplit.Behind;
        }

        float scale = (float) tipSide;
        // Share is tipSide / (tipSide - toesSide), computed in float; for example, tip 3 and toes
        // -1 give 0.75 of the way along.
        float share = (float) (scale / ((double) scale - (float) toesSide));
        cut = VectorMath.Sum(tip, VectorMath.Scale(VectorMath.Delta(tip, toes), share));
        return tipOn == Behind ? SegmentSplit.CrossesFromBehind : SegmentSplit.CrossesFromFront;
    }

    private static int Where(double side)
    {
        if (X87.Above(side, Thickness))
        {
            return InFront;
        }

        // A side within Thickness of zero on either side counts as on the plane.
        return X87.AboveOrEqual(side, -Thickness) ? OnPlane : Behind;
    }
}
