using System.Runtime.InteropServices;

namespace QUAVIRA.HostApi;

/// <summary>
/// Per-light record. <see cref="Position"/> holds the light's X/Y/Z
/// position, <see cref="ObjectRadius"/> the per-object falloff size,
/// <see cref="WorldRadius"/> the world-space attenuation cap, and
/// <see cref="Intensity"/> a strength multiplier.
/// </summary>
public readonly record struct SceneLight(
    SceneVec3 Position,
    float ObjectRadius,
    float WorldRadius,
    float Intensity);

/// <summary>
/// A 3x3 matrix of flat floats. Callers can deconstruct it into its nine
/// components in one step without a per-frame allocation.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct SceneMatrix(
    float M11, float M12, float M13,
    float M21, float M22, float M23,
    float M31, float M32, float M33);
