namespace QUAVIRA.Core.Collision;

/// <summary>The three-space algebra the hull math runs in, each value computed in double
/// precision and rounded to single precision where a vector is built.</summary>
public static class VectorMath
{
    private const double NearZero = 0.001;

    /// <summary>How far the point is on the front side of the plane, negative behind it.</summary>
    public static double PlaneSide(Vec3 p, HullPlane plane) => Dot(p, plane.Normal) - plane.Distance;

    /// <summary>The dot product of two vectors.</summary>
    public static double Dot(Vec3 p, Vec3 n)
    {
        // Each product is formed in double before summing. The Y, X, Z order is part of the
        // rounding, and reordering can change the last bits.
        return (double)p.Y * n.Y + (double)p.X * n.X + (double)p.Z * n.Z;
    }

    /// <summary>The difference between two points.</summary>
    public static Vec3 Delta(Vec3 a, Vec3 b) => new((float)(b.X - a.X), (float)(b.Y - a.Y), (float)(b.Z - a.Z));

    /// <summary>The sum of two points.</summary>
    public static Vec3 Sum(Vec3 a, Vec3 b) => new((float)(a.X + b.X), (float)(a.Y + b.Y), (float)(a.Z + b.Z));

    /// <summary>The vector scaled by the single precision factor.</summary>
    public static Vec3 Scale(Vec3 v, float scale) => new((float)(v.X * scale), (float)(v.Y * scale), (float)(v.Z * scale));

    /// <summary>The squared length.</summary>
    public static double LengthSquared(Vec3 v)
    {
        double x = (double)v.X * v.X;
        double y = (double)v.Y * v.Y;
        double z = (double)v.Z * v.Z;
        return 0.0 + x + y + z;
    }

    /// <summary>The length.</summary>
    public static double Magnitude(Vec3 v) => X87.Sqrt(LengthSquared(v));

    /// <summary>The rotation by the matrix columns: each point coordinate contracted with the
    /// matching column.</summary>
    public static Vec3 Rotate(Vec3 v, Mat3 m) =>
        new((float)((double)v.X * m.M00 + (double)v.Y * m.M10 + (double)v.Z * m.M20),
            (float)((double)v.X * m.M01 + (double)v.Y * m.M11 + (double)v.Z * m.M21),
            (float)((double)v.X * m.M02 + (double)v.Y * m.M12 + (double)v.Z * m.M22));

    /// <summary>The cross product.</summary>
    public static Vec3 Cross(Vec3 a, Vec3 b)
    {
        double x = (double)a.Y * b.Z - (double)a.Z * b.Y;
        double y = (double)a.Z * b.X - (double)a.X * b.Z;
        double z = (double)a.X * b.Y - (double)a.Y * b.X;
        return new Vec3((float)x, (float)y, (float)z);
    }

    /// <summary>The vector scaled to unit length, itself when the length is zero.</summary>
    public static Vec3 Normalized(Vec3 v)
    {
        float length = (float)Magnitude(v);
        // A zero-length vector is returned unchanged rather than divided by zero.
        if (length == 0.0f)
        {
            return v;
        }

        // Divides by the length after it has been rounded to single precision.
        return new Vec3((float)(v.X / length), (float)(v.Y / length), (float)(v.Z / length));
    }

    /// <summary>The vector scaled by the reciprocal of its length.</summary>
    public static Vec3 NormalizedByInverse(Vec3 v)
    {
        // Multiplies by a reciprocal rather than dividing, so results can differ in the last bit
        // from Normalized.
        double scale = 1.0 / X87.Sqrt((double)v.Y * v.Y + (double)v.X * v.X + (double)v.Z * v.Z);
        return new Vec3((float)(v.X * scale), (float)(v.Y * scale), (float)(v.Z * scale));
    }

    /// <summary>The three coordinates negated.</summary>
    public static Vec3 Negated(Vec3 v) => new(-v.X, -v.Y, -v.Z);

    /// <summary>Whether all three coordinates are within 0.001 of zero.</summary>
    public static bool IsAboutZero(Vec3 v) =>
        X87.BelowOrEqual(X87.Abs(v.X), NearZero)
        && X87.BelowOrEqual(X87.Abs(v.Y), NearZero)
        && X87.BelowOrEqual(X87.Abs(v.Z), NearZero);
}
