namespace QUAVIRA.Core;

/// <summary>
/// A point or direction in the game's three-space, in single precision as the original keeps it.
/// The algebra on it lives in <see cref="Collision.VectorMath"/>, where each step's rounding is spelled out.
/// </summary>
public record struct Vec3(float X, float Y, float Z)
{
    /// <summary>The vector turned by the matrix as a row vector times the matrix (each coordinate
    /// contracted with the matching column), summed in double in Y, X, Z order as
    /// <see cref="Physics.ModelAttachments.Turned"/> does and rounded to single precision. Turned by
    /// a camera's View (its Orientation transposed), a camera-relative offset comes out in view
    /// space, its Z the depth along the camera's forward row.</summary>
    public readonly Vec3 Turned(Mat3 m) =>
        new((float)((double)m.M10 * Y + (double)m.M00 * X + (double)m.M20 * Z),
            (float)((double)m.M11 * Y + (double)m.M01 * X + (double)m.M21 * Z),
            (float)((double)m.M12 * Y + (double)m.M02 * X + (double)m.M22 * Z));
}
