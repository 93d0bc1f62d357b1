using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// Orientation helpers.
/// </summary>
public static class EffectFacing
{
    /// <summary>
    /// An orientation whose third axis points from <paramref name="from"/> towards
    /// <paramref name="to"/>.
    /// </summary>
    public static Mat3 FromVectors(Vec3 from, Vec3 to)
    {
        Vec3 y = VectorMath.Normalized(VectorMath.Delta(from, to));
        // x is horizontal and at right angles to y. It is the zero vector when from and to differ
        // only in height.
        Vec3 x = new(y.Z, 0f, -y.X);
        Vec3 z = VectorMath.Normalized(VectorMath.Cross(y, x));
        return new Mat3(x.X, x.Y, x.Z, z.X, z.Y, z.Z, y.X, y.Y, y.Z);
    }
}
