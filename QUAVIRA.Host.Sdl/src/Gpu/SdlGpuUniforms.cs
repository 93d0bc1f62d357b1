using System.Numerics;
using System.Runtime.InteropServices;

namespace QUAVIRA.Host.Sdl.Gpu;

/// <summary>Per-pass uniform block.</summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct PassUniforms(
    Matrix4x4 ViewProjection,
    Vector4 Eye,
    Vector4 Right,
    Vector4 Up);

/// <summary>The sky-shader uniform block.</summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct SkyUniforms(
    Vector4 Forward,
    Vector4 Right,
    Vector4 Up,
    Vector4 Zenith,
    Vector4 Horizon,
    Vector4 Band,
    Vector4 BandShift,
    Vector4 BandDim,
    Vector4 SkyColour,
    Vector4 Sun,
    Vector4 Moon,
    Vector4 Rows,
    Vector4 Trees,
    Vector4 TreeLook,
    Vector4 Stars,
    Vector4 StarTop);

/// <summary>
/// The per-placement block — model rows and shade tint.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct PlacementUniforms(
    Vector4 Row0,
    Vector4 Row1,
    Vector4 Row2,
    Vector4 Shade);

/// <summary>
/// The Surface uniform block; the trailing pad fields round it up to 32 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct SurfaceUniforms(Vector4 Mode, uint Pick)
{
    /// <summary>
    /// Mode (16 bytes) plus Pick (4) plus these 12 bytes makes 32. They are declared after the
    /// primary-constructor fields, so Sequential layout keeps them last. Without them the block is
    /// 20 bytes.
    /// </summary>
    private readonly uint _pad0, _pad1, _pad2;
}
