using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>One atlas page: the packed coverage masks as RGBA, ready to upload.</summary>
internal sealed class GlyphPage(int size)
{
    public TextureImage Image { get; } = new(size, size, new byte[size * size * 4]);

    /// <summary>Incremented whenever the mask changes; bitmap caches keyed on it invalidate.</summary>
    public int Version { get; set; }
}

/// <summary>One glyph image. <c>Page</c> and <c>Colour</c> vary per layer.</summary>
internal readonly record struct
    GlyphQuad(GlyphPage Page, int SX, int SY, int SW, int SH, float X0, float Y0, float X1, float Y1,
        (byte R, byte G, byte B) Colour);

/// <summary>
/// Packs glyph alpha masks into <see cref="TextureImage"/> pages and describes how to blit
/// them. A process-wide cache; access is serialised by a lock.
/// </summary>
internal sealed class GlyphAtlas
{
    public static GlyphAtlas Shared { get; } = new();

    private const int PageSize = 1024;
    private const int MaxPages = 6;
    private const int Bins = 4;
    private const float Contrast = 0.8f;

    private readonly Dictionary<Key, Entry> _entries = [];
    private readonly List<GlyphPage> _pages = [];
    private readonly List<Shelf> _shelves = [];
    private readonly object _lock = new();
    private int _used;
    private int _resets;

    private enum Layer
    {
        Shadow,
        Outline,
        Fill
    }

    public List<GlyphQuad> Quads(TextRun run, float density)
    {
        var quads = new List<GlyphQuad>();
        var paint = run.Paint;
        // Sizes are kept in quarter-pixel steps so fractional sizes get their own cache entries;
        // 12 pt at density 2 gives 96, and Get divides by Bins again.
        int size = Math.Max(1, (int)MathF.Round(run.Size * density * Bins));
        // Squeeze is kept in 1/64 steps for the key; Get scales it back by 64.
        int squeeze = (int)MathF.Round(run.Squeeze * 64);
        int baseline = (int)MathF.Round(run.Baseline.Y * density);
        var clip = (
            (int)MathF.Round(run.Clip.Left * density), (int)MathF.Round(run.Clip.Top * density),
            (int)MathF.Round(run.Clip.Right * density), (int)MathF.Round(run.Clip.Bottom * density));
        lock (_lock)
        {
            // A reset partway through the run wipes pages that earlier quads point into, so the
            // run is laid out again on the emptied atlas.
            for (int pass = 0; pass < 2; pass++)
            {
                int resets = _resets;
                quads.Clear();
                // Layers are appended back to front (shadow, outline, fill), so drawing the quads in
                // order puts the fill on top.
                if (paint.Shadow is { } sh)
                    Layered(quads, run, density, size, squeeze, baseline, clip, Layer.Shadow,
                        Math.Max(1, (int)MathF.Round(paint.ShadowDepth * density)), sh);
                if (paint.Outline is { } ol)
                    Layered(quads, run, density, size, squeeze, baseline, clip, Layer.Outline,
                        Math.Max(Bins, (int)MathF.Round(paint.OutlineWidth * density * Bins)), ol);
                if (paint.Fill is { } fill)
                    Layered(quads, run, density, size, squeeze, baseline, clip, Layer.Fill, 0, fill);
                if (_resets == resets)
                    break;
            }
        }

        return quads;
    }

    /// <summary>Ink bounds of the unclipped run, in pixels at this density.</summary>
    public (int X0, int Y0, int X1, int Y1)? Ink(TextRun run, float density)
    {
        // A quarter of the int range, divided by the density, stays within int after scaling, so
        // nothing is clipped.
        var painted = run with
        {
            Clip = (int.MinValue / 4 / density, int.MinValue / 4 / density,
                int.MaxValue / 4 / density, int.MaxValue / 4 / density)
        };
        var quads = Quads(painted, density);
        // Quad corners are in units (pixels divided by density), so multiplying by density gives
        // pixels again.
        return quads.Count == 0
            ? null
            : ((int)MathF.Round(quads.Min(q => q.X0) * density), (int)MathF.Round(quads.Min(q => q.Y0) * density),
                (int)MathF.Round(quads.Max(q => q.X1) * density), (int)MathF.Round(quads.Max(q => q.Y1) * density));
    }

    private void Layered(List<GlyphQuad> quads, TextRun run, float density, int size, int squeeze, int baseline,
        (int X0, int Y0, int X1, int Y1) clip, Layer layer, int effect, (byte R, byte G, byte B) colour)
    {
        for (int i = 0; i < run.Glyphs.Count; i++)
        {
            float pen = (run.Baseline.X + run.Pens[i]) * density;
            int left = (int)MathF.Floor(pen);
            // The sub-pixel bin is 0 to Bins-1; the Min guards against a fraction that rounds up
            // to a whole pixel.
            int bin = Math.Min(Bins - 1, (int)((pen - left) * Bins));
            var entry = Get(new Key(run.Face, size, squeeze, bin, run.Glyphs[i], layer, effect));
            // An empty glyph caches with a null page and yields no quad.
            if (entry.Page == null)
                continue;

            int dx = left + entry.Left, dy = baseline + entry.Top;
            var (cx0, cy0, cx1, cy1) = (Math.Max(dx, clip.X0), Math.Max(dy, clip.Y0),
                Math.Min(dx + entry.Width, clip.X1), Math.Min(dy + entry.Height, clip.Y1));
            if (cx1 <= cx0 || cy1 <= cy0)
                continue;
            // When the clip cuts the left or top, the source rectangle moves into the mask by the
            // same amount.
            quads.Add(new GlyphQuad(entry.Page, entry.X + (cx0 - dx), entry.Y + (cy0 - dy), cx1 - cx0, cy1 - cy0,
                cx0 / density, cy0 / density, cx1 / density, cy1 / density, colour));
        }
    }

    private Entry Get(Key key)
    {
        if (_entries.TryGetValue(key, out var hit))
            return hit;

        float v = key.Size / (float)Bins / key.Face.UnitsPerEm;
        var (left, top, w, h, mask) = key.Face.Rasterise(key.Glyph, v * key.Squeeze / 64,
            v, key.Bin / (float)Bins);
        float[] cover = new float[mask.Length];
        for (int i = 0; i < cover.Length; i++)
            cover[i] = mask[i] / 255f;
        if (w > 0 && key.Layer == Layer.Outline)
        {
            float radius = key.Effect / (float)Bins;
            // The pad leaves room for the dilation on every side; an Effect of 6 gives a radius of
            // 1.5, a pad of 3 and a mask 6 pixels wider and taller.
            int pad = (int)MathF.Ceiling(radius) + 1;
            var grown = GlyphEffects.Dilate(cover, w, h, radius, pad);
            w += 2 * pad;
            h += 2 * pad;
            cover = grown;
            left -= pad;
            top -= pad;
        }
        else if (w > 0 && key.Layer == Layer.Shadow)
        {
            var grown = GlyphEffects.Extrude(cover, w, h, key.Effect);
            // The shadow grows only right and down, so left and top stay put.
            w += key.Effect;
            h += key.Effect;
            cover = grown;
        }

        return _entries[key] = w > 0 ? Pack(cover, w, h, left, top) : new Entry(null, 0, 0, 0, 0, 0, 0);
    }

    private Entry Pack(float[] cover, int w, int h, int left, int top)
    {
        // Shelf packing, first fit: a shelf takes a glyph no taller than itself and not much
        // shorter, with a one pixel margin between glyphs and between shelves.
        var shelf = _shelves.FirstOrDefault(s =>
            s.Height >= h && s.Height <= h + h / 3 + 2 && s.Filled + w + 1 <= PageSize);
        if (shelf == null)
        {
            var last = _shelves.LastOrDefault();
            int shelfTop = last == null ? 0 : last.Top + last.Height + 1;
            if (last == null || shelfTop + h > PageSize)
            {
                // Clearing the entries stops cached rectangles from pointing into wiped pages.
                if (_used == MaxPages)
                {
                    // Full: reclaim everything at once. Stale quads still index the old maps,
                    // so the page version goes with the clear.
                    _entries.Clear();
                    _shelves.Clear();
                    foreach (var page in _pages)
                    {
                        Array.Clear(page.Image.Rgba);
                        page.Version++;
                    }

                    _used = 0;
                    _resets++;
                }

                // Pages kept from an earlier clear are reused before new ones are allocated.
                if (_used == _pages.Count)
                    _pages.Add(new GlyphPage(PageSize));
                _used++;
                shelfTop = 0;
            }

            // The slack of h/6+1 lets slightly taller glyphs share the shelf later (h = 12 gives
            // 15).
            shelf = new Shelf(_pages[_used - 1], shelfTop, Math.Min(h + h / 6 + 1, PageSize - shelfTop));
            _shelves.Add(shelf);
        }

        int x = shelf.Filled, y = shelf.Top;
        shelf.Filled += w + 1;

        // Straight alpha: white, α = coverage; the blit side applies the colour.
        var rgba = shelf.Page.Image.Rgba;
        for (int yy = 0; yy < h; yy++)
        for (int xx = 0; xx < w; xx++)
        {
            int o = ((y + yy) * PageSize + x + xx) * 4;
            // An exponent below one lifts partial coverage, so 0.5 becomes an alpha of 146.
            byte a = (byte)MathF.Round(MathF.Pow(
                Math.Clamp(cover[yy * w + xx], 0, 1), Contrast) * 255f);
            rgba[o] = 255;
            rgba[o + 1] = 255;
            rgba[o + 2] = 255;
            rgba[o + 3] = a;
        }

        shelf.Page.Version++;
        return new Entry(shelf.Page, x, y, w, h, left, top);
    }

    private readonly record struct Key(TextFace Face, int Size, int Squeeze, int Bin, int Glyph, Layer Layer,
        int Effect);

    private sealed record Entry(GlyphPage Page, int X, int Y, int Width, int Height, int Left, int Top);

    private sealed class Shelf(GlyphPage page, int top, int height)
    {
        public GlyphPage Page { get; } = page;
        public int Top { get; } = top;
        public int Height { get; } = height;
        public int Filled { get; set; }
    }
}
