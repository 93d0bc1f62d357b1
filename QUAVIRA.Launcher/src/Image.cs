namespace QUAVIRA.Launcher;

// A picture as straight-alpha 0xAARRGGBB pixels, row after row.
internal sealed class Image(int width, int height, uint[] pixels)
{
    public int Width { get; } = width;

    public int Height { get; } = height;

    public uint At(int x, int y) => pixels[y * Width + x];
}
