using System;
using System.Numerics;

namespace QUAVIRA.Host.Common;

/// <summary>
/// Upright faces turn about the vertical axis to face the observer instead of
/// tilting back with the view.
/// </summary>
internal static class UprightSprite {
    /// <summary>
    /// Horizontal unit vector perpendicular to the eye-to-place direction: place straight along +Z
    /// gives (1, 0, 0). Within 0.001 horizontally the direction is undefined, so the fallback is
    /// used.
    /// </summary>
    public static Vector3 Right(Vector3 place, Vector3 eye, Vector3 fallback) {
        float dx = place.X - eye.X, dz = place.Z - eye.Z;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        return length < 0.001f ? fallback : new Vector3(dz / length, 0f, -dx / length);
    }
}
