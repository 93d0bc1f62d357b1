using QUAVIRA.Content;

namespace QUAVIRA.Content.Textures;

/// <summary>An 8-bit BMP. <see cref="Indices"/> are one byte per pixel, row-major, the top row first.</summary>
public sealed record IndexedBitmap(int Width, int Height, ReadOnlyMemory<byte> Indices)
{
    /// <summary>
    /// Pixel (2, 1) of a 10-wide bitmap is byte 12.
    /// </summary>
    public byte this[int x, int y] => Indices.Span[(y * Width) + x];
}
