using QUAVIRA.Host.Common.Ui;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Host.Common;

/// <summary>
/// The <see cref="ICanvas"/> over a <see cref="Framebuffer"/>: one unit a pixel, painted straight into its
/// colour bytes, its depth and pick left as the scene left them. What the framebuffer held when the canvas
/// was made (the scene the software renderer drew) is what the view, the body and the models show.
/// </summary>
internal sealed class FramebufferCanvas : ICanvas
{
    /// <summary>How much of the colour a <see cref="Shade"/> lays over what is under it.</summary>
    private const float ShadeAlpha = 0.75f;

    /// <summary>The letters' cells: five columns of seven rows, a letter every six pixels.</summary>
    private const int LetterWidth = 5, LetterHeight = 7, Advance = 6;

    private readonly Framebuffer _target;

    /// <summary>The picture as it was before anything was painted on the canvas.</summary>
    private readonly byte[] _under;

    public FramebufferCanvas(Framebuffer target)
    {
        _target = target;
        _under = (byte[])target.Rgba.Clone();
    }

    public int Width => _target.Width;
    public int Height => _target.Height;
    public float Density => 1;

    public void Clear((byte R, byte G, byte B) colour) => Fill(0, 0, Width - 1, Height - 1, colour);

    public void Fill(int x0, int y0, int x1, int y1, (byte R, byte G, byte B) colour) =>
        Each(x0, y0, x1, y1, at => Put(at, colour.R, colour.G, colour.B));

    public void Shade(int x, int y, int width, int height, (byte R, byte G, byte B) colour) =>
        Each(x, y, x + width - 1, y + height - 1, at => Blend(at, colour.R, colour.G, colour.B, ShadeAlpha));

    public void Subtract(int x0, int y0, int x1, int y1, (byte R, byte G, byte B) amount)
    {
        byte[] rgba = _target.Rgba;
        Each(x0, y0, x1, y1, at => Put(at, (byte)Math.Max(0, rgba[at] - amount.R),
            (byte)Math.Max(0, rgba[at + 1] - amount.G), (byte)Math.Max(0, rgba[at + 2] - amount.B)));
    }

    // Black laid over at 1 - keep is what is under multiplied by keep.
    public void Dim(int x0, int y0, int x1, int y1, float keep) =>
        Each(x0, y0, x1, y1, at => Blend(at, 0, 0, 0, 1 - keep));

    public void Write(string text, int x, int y, (byte R, byte G, byte B) colour)
    {
        foreach (char ch in text)
        {
            // Only the printable ASCII letters have cells; any other is written as a question mark.
            ReadOnlySpan<byte> glyph = QUAVIRA.Fonts.PixelFont.Glyph(ch is < ' ' or >= (char)127 ? '?' : ch);
            // Each glyph byte is one column, its bit n lighting the pixel n down.
            for (int column = 0; column < LetterWidth; column++)
                for (int row = 0; row < LetterHeight; row++)
                    if ((glyph[column] >> row & 1) != 0)
                        Fill(x + column, y + row, x + column, y + row, colour);
            x += Advance;
        }
    }

    public void Image(TextureImage image, int sx, int sy, int sw, int sh, float x0, float y0, float x1, float y1,
        (byte R, byte G, byte B) tint, Sampling sampling)
    {
        if (sw <= 0 || sh <= 0 || x1 <= x0 || y1 <= y0)
            return;
        // Pixels whose centres fall inside the rectangle are painted.
        int left = Math.Max(0, (int)MathF.Ceiling(x0 - 0.5f)), right = Math.Min(Width, (int)MathF.Ceiling(x1 - 0.5f));
        int top = Math.Max(0, (int)MathF.Ceiling(y0 - 0.5f)), bottom = Math.Min(Height, (int)MathF.Ceiling(y1 - 0.5f));
        float stepX = sw / (x1 - x0), stepY = sh / (y1 - y0);
        for (int py = top; py < bottom; py++)
        {
            float v = sy + (py + 0.5f - y0) * stepY;
            for (int px = left; px < right; px++)
            {
                float u = sx + (px + 0.5f - x0) * stepX;
                var (r, g, b, a) = sampling == Sampling.Nearest
                    ? Texel(image, (int)MathF.Floor(u), (int)MathF.Floor(v), sx, sy, sw, sh)
                    : Bilinear(image, u, v, sx, sy, sw, sh);
                // The tint multiplies the picture's colour, and its alpha says how much covers
                // what is under it.
                Blend((py * Width + px) * 4, (byte)(r * tint.R / 255), (byte)(g * tint.G / 255),
                    (byte)(b * tint.B / 255), a / 255f);
            }
        }
    }

    public void Frame(TextureImage picture, float x0, float y0, float x1, float y1, Sampling sampling) =>
        Image(picture, 0, 0, picture.Width, picture.Height, x0, y0, x1, y1, (255, 255, 255), sampling);

    public void Text(TextRun run)
    {
        // The atlas's masks are white, their alpha the coverage; each quad is tinted its layer's colour.
        foreach (var q in GlyphAtlas.Shared.Quads(run, Density))
            Image(q.Page.Image, q.SX, q.SY, q.SW, q.SH, q.X0, q.Y0, q.X1, q.Y1, q.Colour, Sampling.Nearest);
    }

    /// <summary>The software drawing has no model of its own to show: the scene beneath shows through.</summary>
    public void Model(string name, ScreenModel model, float x0, float y0, float x1, float y1) =>
        Underneath(x0, y0, x1, y1);

    /// <summary>The whole of the scene beneath, fitted to the rectangle.</summary>
    public void View(float x0, float y0, float x1, float y1) =>
        Image(new TextureImage(Width, Height, _under), 0, 0, Width, Height, x0, y0, x1, y1, (255, 255, 255), Sampling.Nearest);

    /// <summary>The scene beneath shows through the body's box.</summary>
    public void Body(float x0, float y0, float x1, float y1) => Underneath(x0, y0, x1, y1);

    /// <summary>What was there before the canvas was painted, put back inside the rectangle.</summary>
    private void Underneath(float x0, float y0, float x1, float y1) =>
        Each((int)MathF.Floor(x0), (int)MathF.Floor(y0), (int)MathF.Ceiling(x1) - 1, (int)MathF.Ceiling(y1) - 1,
            at => Put(at, _under[at], _under[at + 1], _under[at + 2]));

    /// <summary>Every pixel of an inclusive rectangle, clipped to the picture, by its first byte.</summary>
    private void Each(int x0, int y0, int x1, int y1, Action<int> paint)
    {
        for (int y = Math.Max(0, y0); y <= Math.Min(Height - 1, y1); y++)
            for (int x = Math.Max(0, x0); x <= Math.Min(Width - 1, x1); x++)
                paint((y * Width + x) * 4);
    }

    private void Put(int at, byte r, byte g, byte b)
    {
        byte[] rgba = _target.Rgba;
        (rgba[at], rgba[at + 1], rgba[at + 2], rgba[at + 3]) = (r, g, b, 255);
    }

    private void Blend(int at, byte r, byte g, byte b, float alpha)
    {
        byte[] rgba = _target.Rgba;
        alpha = Math.Clamp(alpha, 0f, 1f);
        rgba[at] = (byte)(rgba[at] + (r - rgba[at]) * alpha);
        rgba[at + 1] = (byte)(rgba[at + 1] + (g - rgba[at + 1]) * alpha);
        rgba[at + 2] = (byte)(rgba[at + 2] + (b - rgba[at + 2]) * alpha);
    }

    /// <summary>One texel of the picture's part, clamped to the part's edges.</summary>
    private static (int R, int G, int B, int A) Texel(TextureImage image, int x, int y, int sx, int sy, int sw, int sh)
    {
        x = Math.Clamp(x, sx, sx + sw - 1);
        y = Math.Clamp(y, sy, sy + sh - 1);
        // A part reaching past the picture's own edge reads its nearest pixel.
        int at = (Math.Clamp(y, 0, image.Height - 1) * image.Width + Math.Clamp(x, 0, image.Width - 1)) * 4;
        return (image.Rgba[at], image.Rgba[at + 1], image.Rgba[at + 2], image.Rgba[at + 3]);
    }

    /// <summary>The four texels around a point of the picture, mixed by how near each is.</summary>
    private static (int R, int G, int B, int A) Bilinear(TextureImage image, float u, float v, int sx, int sy, int sw, int sh)
    {
        float fu = u - 0.5f, fv = v - 0.5f;
        int x = (int)MathF.Floor(fu), y = (int)MathF.Floor(fv);
        float tx = fu - x, ty = fv - y;
        var c00 = Texel(image, x, y, sx, sy, sw, sh);
        var c10 = Texel(image, x + 1, y, sx, sy, sw, sh);
        var c01 = Texel(image, x, y + 1, sx, sy, sw, sh);
        var c11 = Texel(image, x + 1, y + 1, sx, sy, sw, sh);
        int Mix(int a, int b, int c, int d) =>
            (int)MathF.Round((a + (b - a) * tx) * (1 - ty) + (c + (d - c) * tx) * ty);
        return (Mix(c00.R, c10.R, c01.R, c11.R), Mix(c00.G, c10.G, c01.G, c11.G),
            Mix(c00.B, c10.B, c01.B, c11.B), Mix(c00.A, c10.A, c01.A, c11.A));
    }
}
