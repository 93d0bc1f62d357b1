namespace QUAVIRA.Host.Common;

/// <summary>
/// The bytes one frame becomes - no window, no GPU, no clock. Colour is straight-alpha RGBA, and
/// <see cref="Pick"/> the index of whichever owned face won the depth test at each pixel, <c>-1</c> for
/// nothing.
/// </summary>
public sealed class Framebuffer(int width, int height)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    /// <summary>
    /// Four bytes per pixel, rows in order: pixel (x, y) starts at byte (y * Width + x) * 4.
    /// </summary>
    public byte[] Rgba { get; } = new byte[width * height * 4];
    public float[] Depth { get; } = new float[width * height];
    public int[] Pick { get; } = new int[width * height];

    /// <summary>What was drawn where is what it is to click it - <see cref="Pick"/> at a point.</summary>
    public int PickAt(int x, int y) =>
        x < 0 || y < 0 || x >= Width || y >= Height ? -1 : Pick[y * Width + x];

    public void Clear(byte red, byte green, byte blue)
    {
        for (int i = 0; i < Width * Height; i++)
        {
            Rgba[i * 4] = red;
            Rgba[i * 4 + 1] = green;
            Rgba[i * 4 + 2] = blue;
            // Every cleared pixel is fully opaque.
            Rgba[i * 4 + 3] = 255;
        }
        Array.Clear(Depth);
        // -1 marks no face, so a click on empty background picks nothing.
        Array.Fill(Pick, -1);
    }
}
