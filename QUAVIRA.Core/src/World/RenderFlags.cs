namespace QUAVIRA.Core.World;

/// <summary>
/// Bits of a body's <see cref="Physics.WorldObject.LightFlags"/> low nibble that the draw reads
/// (the high nibble holds the fade level). 2 is full bright, 4 lights fully and 8 dims; the shadow
/// is the remaining bit.
/// </summary>
public static class RenderFlags
{
    /// <summary>The body casts its shadow.</summary>
    public const byte Shadow = 0x01;
}
