/*
 * Small enums for depth, facing and vertex kind, plus the per-frame uniform block whose fields
 * mirror the shaders' layout.
 */
using System.Numerics;

namespace QUAVIRA.Host.Sdl.Gpu;

internal enum Depth
{
    None,
    Test,
    TestAndWrite,
}

internal enum Facing
{
    Both,
    Camera,
    Upright,
    Front,
    Back,
}

// The uniform block, declared in the shaders' own order.
internal unsafe struct FrameUniforms
{
    public Vector4 FogColour;
    public Vector4 Fog;
    public Vector4 Eye;
    public Vector4 WaterDeep;
    public Vector4 Output;
    public Vector4 ViewAxis;
    /// <summary>
    /// Fixed buffers keep these arrays inline in the struct, so field order alone fixes the byte
    /// layout.
    /// </summary>
    public fixed float LightPlace[64];
    public fixed float LightColour[64];
    public fixed float FogTable[64];
    public Vector4 FogBuild;
    public Vector4 FogBuilt;
    public Vector4 Edge;
}

internal enum VertexKind
{
    None,
    World,
    Canvas,
}
