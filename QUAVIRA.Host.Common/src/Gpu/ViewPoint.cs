using System.Numerics;
using QUAVIRA.HostApi;

namespace QUAVIRA.Host.Common.Gpu;

/// <summary>A camera's eye, its axes as the host sends them, and its zoom -- with the directions,
/// projection and visibility tests every host frame derives from them.</summary>
/// <param name="Eye">In world space.</param>
/// <param name="Axes">The view's right, up and forward directions as its columns.</param>
/// <param name="Zoom">How much the view is narrowed -- 1 for QUAVIRA's standard view.</param>
internal readonly record struct ViewPoint(Vector3 Eye, SceneMatrix Axes, float Zoom)
{
    /// <summary>The near clip, in world units.</summary>
    public const float Near = 32f;

    /// <summary>The aspect of QUAVIRA's standard 4:3 view.</summary>
    private const float FourByThree = 4f / 3;

    /// <summary>The view a camera frame describes.</summary>
    public static ViewPoint Of(SceneCamera camera)
        => new(new(camera.Position.X, camera.Position.Y, camera.Position.Z), camera.ViewMatrix, camera.Zoom);

    /// <summary>The direction a view's own right is -- the axes' first column.</summary>
    public Vector3 Right => new(Axes.M11, Axes.M21, Axes.M31);

    /// <summary>The direction a view's own up is.</summary>
    public Vector3 Up => new(Axes.M12, Axes.M22, Axes.M32);

    /// <summary>The right of the rolled plane a billboarded world sprite is drawn in, from
    /// <see cref="SpriteRoll"/>.</summary>
    public Vector3 SpriteRight => SpriteRoll.Axes(Right, Up).Item1;

    /// <summary><see cref="SpriteRight"/>'s pair.</summary>
    public Vector3 SpriteUp => SpriteRoll.Axes(Right, Up).Item2;

    /// <summary>The direction a view looks along.</summary>
    public Vector3 Forward => new(Axes.M13, Axes.M23, Axes.M33);

    /// <summary>A view's half-tangents at a width over height, with the view's own 4:3 extent scaled down
    /// by its zoom.</summary>
    public (float X, float Y) HalfTangents(float aspect)
    {
        // Zoom 1 gives 2 across and 1.5 up. An aspect wider than 4:3 keeps the vertical and widens
        // the horizontal, and a narrower one keeps the horizontal: 16:9 gives (2.67, 1.5).
        float TanX = 2 / Zoom, TanY = TanX / FourByThree;
        return aspect >= FourByThree ? (TanY * aspect, TanY) : (TanX, TanX / aspect);
    }

    /// <summary>The world distance a view keeps out to, at a far clip and width over height.</summary>
    public float Reach(float far, float aspect)
    {
        (float TanX, float TanY) = HalfTangents(aspect);
        // Far is a depth along Forward. A frustum corner at that depth lies √(1 + tx² + ty²) times
        // farther, about 2.69 times far at zoom 1 and 4:3.
        return far * MathF.Sqrt(1 + TanX * TanX + TanY * TanY);
    }

    /// <summary>The view and projection a frame is drawn with, at a width over height -- no far plane,
    /// and depth falling from one at <see cref="Near"/>.</summary>
    public Matrix4x4 ViewProjection(float aspect)
    {
        // The axes are laid into Matrix4x4's rows, and the eye is carried through them into the translation.
        Matrix4x4 view = new(Axes.M11, Axes.M12, Axes.M13, 0, Axes.M21, Axes.M22, Axes.M23, 0,
            Axes.M31, Axes.M32, Axes.M33, 0, 0, 0, 0, 1)
        {
            Translation = -Vector3.Transform(Eye, new Matrix4x4(Axes.M11, Axes.M12, Axes.M13, 0, Axes.M21, Axes.M22, Axes.M23, 0,
                Axes.M31, Axes.M32, Axes.M33, 0, 0, 0, 0, 1)),
        };
        (float TanX, float TanY) = HalfTangents(aspect);
        // Depth is Near over the view distance.
        Matrix4x4 clip = new(1 / TanX, 0, 0, 0, 0, 1 / TanY, 0, 0, 0, 0, 0, 1, 0, 0, Near, 0);
        // Row vectors go through view, then clip, so this order must hold. Clip w is the view
        // depth and clip z is Near, so depth is Near/z: 1 at Near, falling towards 0 far away.
        // Nearer points therefore have greater depth.
        return view * clip;
    }

    /// <summary>The transform that stretches one pixel's window of clip space over the whole of it.</summary>
    public static Matrix4x4 PixelCrop(int x, int y, int width, int height)
    {
        (float left, float right, float bottom, float top) = PixelWindow(x, y, width, height);
        // For width 640 and pixel 0, left is -1, right is -1 + 1/320 and the scale is 640, which
        // maps that pixel's window onto -1 to 1.
        float scaleX = 2 / (right - left), scaleY = 2 / (top - bottom);
        return new(scaleX, 0, 0, 0,
            0, scaleY, 0, 0,
            0, 0, 1, 0,
            -(left + right) / 2 * scaleX, -(top + bottom) / 2 * scaleY, 0, 1);
    }

    /// <summary>The clip-space edges of a pixel in a frame of a width and height.</summary>
    public static (float Left, float Right, float Bottom, float Top) PixelWindow(int x, int y, int width, int height)
        => (2f * x / width - 1, 2f * (x + 1) / width - 1, 1 - 2f * (y + 1) / height, 1 - 2f * y / height);

    /// <summary>Whether a sphere is within the view between the near clip and a farthest distance, and
    /// within a window of its clip-space edges -- the whole view by default.</summary>
    public bool Sees(Vector3 centre, float radius, float aspect, float farthest, float left = -1, float right = 1,
        float bottom = -1, float top = 1)
    {
        Vector3 relative = centre - Eye;
        // The dot products give view-space coordinates only while Right, Up and Forward are unit
        // length and at right angles.
        float side = Vector3.Dot(relative, Right), up = Vector3.Dot(relative, Up), z = Vector3.Dot(relative, Forward);
        // The radius slack keeps spheres that straddle the near clip or the farthest depth.
        if (z > farthest + radius || z < Near - radius)
        {
            return false;
        }
        (float tanX, float tanY) = HalfTangents(aspect);
        // The sphere's distance from each of the window's four edge planes against its radius.
        return Inside(1 / tanX, -left, side, z, radius) && Inside(-1 / tanX, right, side, z, radius)
            && Inside(1 / tanY, -bottom, up, z, radius) && Inside(-1 / tanY, top, up, z, radius);
    }

    /// <summary>
    /// This is the signed distance of the centre from an edge plane through the eye, with normal
    /// (a, b) in the side-depth plane. The test fails only when the sphere lies wholly outside.
    /// </summary>
    private static bool Inside(float a, float b, float side, float z, float radius)
        => (a * side + b * z) / MathF.Sqrt(a * a + b * b) >= -radius;

    /// <summary>A view turned about the world y axis by an angle in units of 1024 to a turn.</summary>
    public ViewPoint Turned(float turn)
    {
        // A zero angle returns the view untouched, sparing the axes any trig rounding.
        if (turn == 0)
        {
            return this;
        }
        (float sin, float cos) = MathF.SinCos(turn * MathF.PI * 2 / 1024);
        // This rotates about world y, and Eye and Zoom are kept.
        Vector3 Turn(Vector3 v) => new(v.X * cos + v.Z * sin, v.Y, -v.X * sin + v.Z * cos);
        (Vector3 right, Vector3 up, Vector3 forward) = (Turn(Right), Turn(Up), Turn(Forward));
        return this with { Axes = new(right.X, up.X, forward.X, right.Y, up.Y, forward.Y, right.Z, up.Z, forward.Z) };
    }

    /// <summary>A view tilted about its own side axis by an angle in units of 1024 to a turn.</summary>
    public ViewPoint Tilted(float tilt)
    {
        if (tilt == 0)
        {
            return this;
        }
        (float sin, float cos) = MathF.SinCos(tilt * MathF.PI * 2 / 1024);
        // Right stays fixed while up and forward turn in their own plane. A positive tilt moves
        // forward towards up.
        Vector3 right = Right, up = Up * cos - Forward * sin, forward = Forward * cos + Up * sin;
        return this with { Axes = new(right.X, up.X, forward.X, right.Y, up.Y, forward.Y, right.Z, up.Z, forward.Z) };
    }
}
