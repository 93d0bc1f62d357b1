namespace QUAVIRA.Content.Models;

/// <summary>A single decoded texture: dimensions plus an uncompressed
/// 8:8:8:8 RGBA pixel buffer of <c>Width * Height * 4</c> bytes.</summary>
/// <param name="Width">Texture width in pixels.</param>
/// <param name="Height">Texture height in pixels.</param>
/// <param name="Pixels">Decompressed 8:8:8:8 pixel data, length
/// <c>Width * Height * 4</c>.</param>
public sealed record ModelTexture(
    int Width,
    int Height,
    IReadOnlyList<byte> Pixels);
