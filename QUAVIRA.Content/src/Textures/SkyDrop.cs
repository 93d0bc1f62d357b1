using QUAVIRA.Content;

namespace QUAVIRA.Content.Textures;

/// <summary>A <c>.m2k</c> picture: width, height and colours used, a 16-bit palette of 2048 entries, then the pixels as indexes into it.</summary>
public sealed record SkyDrop(int Width, int Height, int ColoursUsed, ReadOnlyMemory<ushort> Rgb565, ReadOnlyMemory<ushort> Indices)
{
    /// <summary>An index past the table reads colour 0.</summary>
    public ushort Color(int x, int y)
    {
        // Pixel (x, y) is entry y * Width + x. Indexes are 16-bit, so values up to 65535 can
        // appear.
        ushort index = Indices.Span[(y * Width) + x];
        return index < TableSize ? Rgb565.Span[index] : (ushort)0;
    }

    public int Width { get; init; } = Width;

    public int Height { get; init; } = Height;

    public int ColoursUsed { get; init; } = ColoursUsed;

    public ReadOnlyMemory<ushort> Rgb565
    {
        get => field;
        init;
    } = Rgb565;

    /// <summary>One per pixel, row-major.</summary>
    public ReadOnlyMemory<ushort> Indices
    {
        get => field;
        init;
    } = Indices;

    /// <summary>
    /// The palette always holds 2048 entries (4096 bytes on disk), whatever ColoursUsed says.
    /// </summary>
    public const int TableSize = 2048;
}
