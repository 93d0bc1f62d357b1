using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

/// <summary>One attach point of a model: the per-frame place (relative to the
/// origin at identity orientation) and the per-frame turn. <see cref="FrameCount"/>
/// 0 marks a missing point.</summary>
public sealed record AttachPoint(ushort FrameCount, IReadOnlyList<Vec3> Places,
    IReadOnlyList<Mat3> Turns);

/// <summary>The attach points of a model: places parts on a body, hangs them there
/// and takes them off again.</summary>
public sealed class ModelAttachments
{
    private IReadOnlyList<AttachPoint> points;
    private IReadOnlyList<short> frameMap;
    private const double Pi = Math.PI;

    public ModelAttachments(IReadOnlyList<AttachPoint> points, IReadOnlyList<short> frameMap)
    {
        this.points = points;
        this.frameMap = frameMap;
    }

    public int Count => points.Count;
    public IReadOnlyList<AttachPoint> Points => points;

    /// <summary>Whether the part (taken as a byte) has an attach point with frames.</summary>
    public bool Has(int part) => (byte)part < Count && points[(byte)part].FrameCount != 0;

    /// <summary>The world position of the part's attach point in the object's current frame.</summary>
    public Vec3 PointOf(WorldObject obj, int part)
    {
        // Callers pass a part below Count; frameMap turns the animation frame into an index into
        // the per-frame places.
        var place = points[part].Places[frameMap[obj.Frame]];
        return VectorMath.Sum(obj.Position, Turned(place, obj.Orientation));
    }

    /// <summary>Hangs the child on the part.</summary>
    public void Hang(WorldObject obj, int part, WorldObject child)
    {
        // The part is cut to its low byte, as in Has; one at or past Count is ignored.
        if ((byte)part < Count) obj.Parts[(byte)part] = child;
    }

    /// <summary>Places the part's child where the part is, then lets it go.</summary>
    public void TakeOff(WorldObject obj, int part)
    {
        // The slot must hold a child; it is placed before the slot is emptied.
        if ((byte)part >= Count) return;
        Place(obj, (byte)part, obj.Parts[(byte)part]!);
        obj.Parts[(byte)part] = null;
    }

    /// <summary>Sets the child's position, orientation and angles from the part's
    /// attach point in the object's current frame.</summary>
    public void Place(WorldObject obj, int part, WorldObject child)
    {
        var frame = frameMap[obj.Frame];
        // The place is turned by the body's orientation, and the child's orientation is the
        // point's turn times the body's.
        child.Position = VectorMath.Sum(obj.Position, Turned(points[part].Places[frame], obj.Orientation));
        child.Orientation = Mat3.Product(points[part].Turns[frame], obj.Orientation);
        (child.Pitch, child.Heading, child.Roll) = Rotations(child.Orientation);
    }

    /// <summary>Makes the attach point the object's origin and shifts the object
    /// by the point's first-frame place.</summary>
    public void SetOrigin(WorldObject obj, int attach)
    {
        // Checked before anything is written, so a bad attach leaves the object unchanged.
        if (attach < 0 || attach >= Count)
        {
            throw new InvalidOperationException($"attach point {attach} of {Count}: the original stops (D6Err_) or reads before the table");
        }
        obj.OriginAttach = attach;
        var point = points[attach];
        // A point without frames still becomes the origin but shifts nothing.
        if (point.FrameCount == 0) return;
        // The transposed first-frame turn undoes that turn for a rotation matrix.
        var change = Mat3.Product(point.Turns[0].Transposed(), obj.Orientation);
        var handed = Turned(point.Places[0], change);
        var keep = obj.Position;
        var awry = VectorMath.Delta(handed, keep);
        obj.Position = VectorMath.Sum(keep, VectorMath.Delta(awry, keep));
    }

    /// <summary>The three angles of an orientation matrix, each resolved between
    /// its asin and acos candidates.</summary>
    public static (float Pitch, float Heading, float Roll) Rotations(Mat3 m)
    {
        // Every ratio is clamped into -1 to 1 before asin or acos, since rounding can push it just
        // past.
        var sine = X87.Asin(m.M01);
        var cosine = (float)X87.CosOfAsin(m.M01);
        var heading = Resolve((float)X87.Asin(Clamp((float)(-(double)m.M21 / cosine))),
            (float)X87.Acos(Clamp((float)((double)m.M11 / (double)cosine))));
        var pitch = Resolve((float)X87.Asin(Clamp((float)(-(double)m.M02 / cosine))),
            (float)X87.Acos(Clamp((float)((double)m.M00 / (double)cosine))));
        // Roll divides by the cosine of heading, so heading must be resolved first.
        var roll = Resolve((float)sine,
            (float)X87.Acos(Clamp((float)(m.M11 / X87.Cos(heading)))));
        return (heading, pitch, roll);
    }

    private static float Clamp(float ratio)
    {
        if (X87.BitsAbove(ratio, 1f)) ratio = 1f;
        if (!X87.AboveOrEqual(ratio, -1d)) return -1f;
        return ratio;
    }

    private static float Resolve(float sine, float cosine)
    {
        // Keeps the acos result when it is nearer the asin result, or pi minus it, than its
        // negation is; ties go to the negation. Sine 0.5, cosine 0.5 gives 0.5; sine -0.5, cosine
        // 0.5 gives -0.5.
        var plus = (float)X87.Abs((double)cosine - (double)sine);
        var minus = (float)X87.Abs((double)cosine + (double)sine);
        var ahead = (float)X87.Abs(cosine - (Pi - sine));
        return (!X87.AboveOrEqual(X87.AboveOrEqual(plus, ahead) ? ahead : plus, minus) ? cosine : -cosine);
    }

    /// <summary>Turns a vector by the matrix, summed at double width.</summary>
    public static Vec3 Turned(Vec3 v, Mat3 m) => new(
        (float)((double)m.M10 * v.Y + (double)m.M00 * v.X + (double)m.M20 * v.Z),
        (float)((double)m.M11 * v.Y + (double)m.M01 * v.X + (double)m.M21 * v.Z),
        (float)((double)m.M12 * v.Y + (double)m.M02 * v.X + (double)m.M22 * v.Z));
}
