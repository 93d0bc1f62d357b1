using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Missiles;

/// <summary>Aiming arithmetic for missiles: pitch, facing and the backward axis.</summary>
public static class MissileGeometry
{
    /// <summary>The pitch from one point to another, in turn steps.</summary>
    public static int Pitch(Vec3 from, Vec3 to)
    {
        double dx = (double)to.X - from.X;
        double dz = (double)to.Z - from.Z;
        double dy = (double)to.Y - from.Y;
        // Straight up or down has no horizontal part; it returns a quarter turn, 256, signed by
        // the vertical test.
        if (dx == 0 && dz == 0)
        {
            return X87.AboveOrEqual(0, dy) ? TurnSteps / 4 : -(TurnSteps / 4);
        }

        double horizontal = X87.Sqrt((dx * dx) + (dz * dz));
        // RadiansToSteps divided by 64 is 512/π steps per radian. A level shot gives atan2 = π/2,
        // which is 256 steps, so the result is (1024 - 256 + 256) & 1023 = 0.
        return (TurnSteps - (X87.Chop(X87.Atan2(horizontal, dy) * RadiansToSteps) / AtanScale) + (TurnSteps / 4)) & (TurnSteps - 1);
    }

    /// <summary>Turns a body to look at a point.</summary>
    public static Mat3 Facing(Vec3 from, Vec3 to)
    {
        Vec3 forward = VectorMath.Normalized(VectorMath.Delta(from, to));
        // Right is kept horizontal, so the body never rolls.
        Vec3 right = new(-forward.Z, 0, forward.X);
        Vec3 down = VectorMath.Normalized(VectorMath.Cross(forward, right));
        return new(right.X, right.Y, right.Z,
            down.X, down.Y, down.Z,
            forward.X, forward.Y, forward.Z);
    }

    /// <summary>The backward axis of an orientation.</summary>
    public static Vec3 Back(Mat3 m) => new(m.M20, m.M21, m.M22);

    private const int TurnSteps = 1024;
    private const int QuarterTurn = 256;
    private const int AtanScale = 0x40;
    private const double RadiansToSteps = 10430.37835047045;
}
