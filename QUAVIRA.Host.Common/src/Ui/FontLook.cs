using System.Runtime.CompilerServices;

using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// What a bitmap font looks like once its glyphs are measured from its own pixels: how tall
/// the capitals stand, what ink they are written in, and — where the font carries one — the
/// plate it is printed on.
/// </summary>
internal sealed partial class FontLook
{
    /// <summary>The glyphs whose cells are scanned for the font's plate.</summary>
    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>The measurements already taken, one per font.</summary>
    private static readonly ConditionalWeakTable<FontImage, FontLook> Measured = new();

    private readonly Dictionary<char, (int Left, int Right)?> _ink = new();
    private readonly FontImage _font;

    /// <summary>
    /// The measurements of <paramref name="font"/>, taken once and kept while the font lives.
    /// </summary>
    public static FontLook Of(FontImage font) =>
        Measured.GetValue(font, static f => new FontLook(f));

    /// <summary>The first row any capital in this font reaches.</summary>
    public int CapTop { get; }

    /// <summary>The capitals' base line: the bottom row any capital reaches.</summary>
    public int CapBottom { get; }

    /// <summary>How many rows the capitals' ink runs through, in cell rows of this font.</summary>
    public int CapRows => CapBottom - CapTop + 1;

    /// <summary>Whether this font has no lowercase in it.</summary>
    public bool CapsOnly { get; }

    /// <summary>Whether lowercase in this font is small capitals.</summary>
    public bool SmallCaps { get; }

    /// <summary>The colour these letters are drawn in away from their plate, read off their
    /// brightest strokes.</summary>
    public (byte R, byte G, byte B) Fill { get; }

    /// <summary>The colour these letters are outlined in, or none where the font has no
    /// outline.</summary>
    public (byte R, byte G, byte B)? Outline { get; }

    /// <summary>The colour these letters are shadowed in, or none where the font carries
    /// none.</summary>
    public (byte R, byte G, byte B)? Shadow { get; }

    /// <summary>The rows this font's plate spans, or none where it prints its glyphs on no
    /// plate.</summary>
    public (int Top, int Bottom)? Plate { get; }

    /// <summary>The first and last columns of a glyph's cell that carry ink; none where the
    /// glyph draws nothing or the font has no such glyph.</summary>
    public (int Left, int Right)? Ink(char c)
    {
        // One measurement is shared by every caller of Of, so the cache is guarded against calls
        // to Ink from several threads at once.
        lock (_ink)
        {
            if (_ink.TryGetValue(c, out var ink))
            {
                return ink;
            }

            var p = _font.Picture;
            // A character past the end of the width table has no cell and counts as drawing
            // nothing.
            var found = c >= _font.Widths.Count
                ? [] : Enumerable.Range(0, _font.Widths[c])
                    .Where(x => Enumerable.Range(0, _font.Height)
                        .Any(y => p.Rgba[(y * p.Width + _font.Left[c] + x) * 4 + 3] > 0))
                    .ToList();
            // Blank and missing glyphs are cached as null too, so they are scanned only once; ink
            // in columns 2 through 5 gives (2, 5).
            return _ink[c] = found.Count <= 0 ? null : (found[0], found[^1]);
        }
    }

    /// <summary>The colour of the strokes that draw this font's letters, averaged over the
    /// brightest half of them where they are edged, and lifted towards seven tenths of the
    /// brightest ink — or white, where there is no ink at all.</summary>
    private static (byte R, byte G, byte B) FillOf(List<(float Lum, int X, int Y)> ink, TextureImage p, bool edged)
    {
        if (ink.Count == 0)
        {
            return (255, 255, 255);
        }

        // When edged, only the brightest half is averaged, and always at least one stroke: seven
        // strokes keep the brightest three.
        var top = edged ? ink.OrderByDescending(t => t.Lum).Take(Math.Max(1, ink.Count / 2)).ToList() : ink;
        float Mean(int k) => (float)top.Average(t => p.Rgba[(t.Y * p.Width + t.X) * 4 + k]);
        var (r, g, b) = (Mean(0), Mean(1), Mean(2));

        var lum = 0.3f * r + 0.59f * g + 0.11f * b;
        var peak = 0.7f * ink.Max(t => t.Lum);
        // The gain only ever brightens, and a black average is left as it is rather than divided
        // by zero: a peak of 140 over a mean of 70 doubles each channel.
        var gain = lum > 0 && lum < peak ? peak / lum : 1;
        // Each channel is clamped before it is narrowed, so a lifted channel of 300 becomes 255
        // instead of overflowing.
        return ((byte)MathF.Min(255f, r * gain), (byte)MathF.Min(255f, g * gain), (byte)MathF.Min(255f, b * gain));
    }

    /// <summary>The rows a Shadow font's plate spans — the rows of the pillow it prints every
    /// glyph onto — or none where the font is not a Shadow font or its letters' cells are
    /// not mostly covered.</summary>
    private static (int Top, int Bottom)? PlateOf(FontImage font, Func<int, int, bool> opaque)
    {
        var shadow = font.Shadow;
        if (shadow is null)
        {
            return null;
        }

        // Top starts below the last row and bottom above the first, so the first covered pixel
        // sets both.
        int strip = 0, framed = 0, top = font.Height, bottom = -1;
        foreach (var c in Letters)
        {
            for (var y = 0; y < font.Height; y++)
            {
                for (var x = font.Left[c]; x < font.Left[c] + font.Widths[c]; x++)
                {
                    framed++;
                    // The shadow picture is read at the glyph's own columns, so it has to share
                    // the font's layout.
                    if (shadow.Rgba[(y * shadow.Width + x) * 4 + 3] > 0 || opaque(x, y))
                    {
                        strip++;
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
        }

        // A plate needs more than seven tenths of the letters' cell pixels covered: 701 of 1000 is
        // enough, 700 is not.
        return strip > 0.7 * framed ? (top, bottom) : null;
    }

    /// <summary>Whether two glyphs of <paramref name="font"/> draw the same letter small or large
    /// — the same columns, the same rows.</summary>
    private static bool Same(FontImage font, char a, char b, Func<int, int, bool> opaque) =>
        font.Widths[a] == font.Widths[b] && Enumerable.Range(0, font.Height).All(y =>
            Enumerable.Range(0, font.Widths[a])
                .All(x => opaque(font.Left[a] + x, y) == opaque(font.Left[b] + x, y)));
}
