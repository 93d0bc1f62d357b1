/*
 * Immutable records hold BSP map geometry (nodes, clip nodes, leaves, texture projections, faces),
 * linked by integer indices and first/count ranges into other tables.
 */
using System.Collections.Generic;
using System.Numerics;

namespace QUAVIRA.Content.Bsp;

public sealed record BspNode(
    int PlaneIndex,
    short FrontChild,
    short BackChild,
    BspBox16 Bounds,
    ushort FirstFace,
    ushort FaceCount);

public sealed record BspClipNode(int PlaneIndex, short FrontChild, short BackChild);

public sealed record BspLeaf(
    BspContents Contents,
    int VisibilityOffset,
    BspBox16 Bounds,
    ushort FirstMarkSurface,
    ushort MarkSurfaceCount,
    byte AmbientLight,
    byte AmbientUnused1,
    byte AmbientUnused2,
    byte AmbientUnused3);

public sealed record BspTexInfo(Vector4 SAxis, Vector4 TAxis, Vector3 TextureOrigin, int Flags, int Runtime)
{
    /// <summary>
    /// This is true only when every bit of Flags is set, i.e. Flags equals -1.
    /// </summary>
    public bool IsNoDraw => Flags == unchecked((int)0xFFFFFFFF);
    /// <summary>
    /// This keeps the low 12 bits, giving 0 to 4095; for example, Flags 0x1003 yields 3.
    /// </summary>
    public int TextureIndex => Flags & 4095;
}

public sealed record BspFace(
    short PlaneIndex,
    short Side,
    int FirstSurfEdge,
    short SurfEdgeCount,
    short TexInfoIndex,
    IReadOnlyList<byte> LightStyles,
    int LightOffset);
