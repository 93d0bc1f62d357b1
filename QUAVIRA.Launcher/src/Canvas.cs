namespace QUAVIRA.Launcher;

// The launcher's pixels: opaque 0xFFRRGGBB values, row after row, that the surface presents. Everything
// drawn is clipped to the canvas.
internal sealed class Canvas(int width, int height)
{
    public int Width { get; } = width;

    public int Height { get; } = height;

    public uint[] Pixels { get; } = new uint[width * height];

    public void Fill(Rect area, uint colour)
    {
        var (x0, y0, x1, y1) = Clip(area);
        if (x1 <= x0) return;
        for (var y = y0; y < y1; y++)
            Pixels.AsSpan(y * Width + x0, x1 - x0).Fill(0xff000000u | colour);
    }

    // A border of the given thickness drawn inside the rectangle.
    public void Frame(Rect area, int thickness, uint colour)
    {
        Fill(new Rect(area.X, area.Y, area.Width, thickness), colour);
        Fill(new Rect(area.X, area.Bottom - thickness, area.Width, thickness), colour);
        Fill(new Rect(area.X, area.Y + thickness, thickness, area.Height - 2 * thickness), colour);
        Fill(new Rect(area.Right - thickness, area.Y + thickness, thickness, area.Height - 2 * thickness), colour);
    }

    // One pixel mixed towards the colour by alpha (0 to 255).
    public void Blend(int x, int y, uint colour, int alpha)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return;
        Pixels[y * Width + x] = Colours.Mix(Pixels[y * Width + x], colour, alpha);
    }

    // Each pixel of the area set to the colour the function gives for it, at its place within the area.
    public void Paint(Rect area, Func<int, int, uint> colourAt)
    {
        var (x0, y0, x1, y1) = Clip(area);
        for (var y = y0; y < y1; y++)
        for (var x = x0; x < x1; x++)
            Pixels[y * Width + x] = 0xff000000u | colourAt(x - area.X, y - area.Y);
    }

    // The image laid over the area from its top-left corner, pixel for pixel, each by its own alpha times
    // the opacity.
    public void Image(Image image, Rect target, double opacity)
    {
        var (x0, y0, x1, y1) = Clip(target with
        {
            Width = Math.Min(target.Width, image.Width), Height = Math.Min(target.Height, image.Height)
        });
        for (var y = y0; y < y1; y++)
        for (var x = x0; x < x1; x++)
        {
            var pixel = image.At(x - target.X, y - target.Y);
            Blend(x, y, pixel & 0xffffffu, (int)Math.Round((pixel >> 24) * opacity));
        }
    }

    private (int X0, int Y0, int X1, int Y1) Clip(Rect area) =>
        (Math.Max(0, area.X), Math.Max(0, area.Y), Math.Min(Width, area.Right), Math.Min(Height, area.Bottom));
}
