using System.Numerics;

namespace QUAVIRA.Host.Common;

/// <summary>A creature's in-plane tilt as the two unit vectors its billboard unfolds along.</summary>
/// <remarks>
/// The camera's roll, normalized in the view plane; the GPU and the software
/// drawing read the same pair, so the two routes agree however the camera
/// turns (spec §8.2 'An in-plane tilt').
/// </remarks>
internal static class SpriteRoll
{
    /// <summary>The two unit vectors an in-plane tilt unfolds along, from the camera's roll as its two camera plane heights read.</summary>
    public static (float X, float Y) Of(float rightHeight, float upHeight)
    {
        var planeLength = MathF.Sqrt(rightHeight * rightHeight + upHeight * upHeight);
        // Below 1e-4 the roll has no direction, so the sprite stays upright. Example: heights (1,
        // 1) give (0.707, 0.707), and (0, 2) give (0, 1).
        return !(planeLength < 1e-4f) ? (rightHeight / planeLength, upHeight / planeLength) : (0f, 1f);
    }

    /// <summary>The two axes a tilted billboard's quad stands on, from the camera's own axes.</summary>
    public static (Vector3 Right, Vector3 Up) Axes(Vector3 right, Vector3 up)
    {
        // The sine comes from right.Y and the cosine from up.Y, which turns the pair within their
        // plane. With no roll (right.Y = 0) the axes come back unchanged.
        var (sin, cos) = Of(right.Y, up.Y);
        return (cos * right - sin * up, sin * right + cos * up);
    }
}
