using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>The measuring itself: every figure of a look read off the letters' cells once, when the
/// font is first asked about.</summary>
internal sealed partial class FontLook
{
    private FontLook(FontImage font)
    {
        _font = font;
        var p = font.Picture;
        bool Opaque(int x, int y) => p.Rgba[(y * p.Width + x) * 4 + 3] > 0;
        bool Has(char c) => c < font.Widths.Count && font.Widths[c] > 0;

        // The rows the capitals' ink reaches; a font with no capital ink spans its whole height.
        (CapTop, CapBottom) = Rows(font, "ABCDEFGHIJKLMNOPQRSTUVWXYZ", Opaque) ?? (0, font.Height - 1);

        const string lower = "abcdefghijklmnopqrstuvwxyz";
        // No lowercase: every small letter is missing or draws just as its capital does.
        CapsOnly = lower.All(c => !Has(c) || Has(char.ToUpperInvariant(c)) && Same(font, c, char.ToUpperInvariant(c), Opaque));
        // Small capitals: small letters that never reach the capitals' top nor fall below their base
        // line, where ordinary lowercase rises (b, d, h) and descends (g, p, y).
        SmallCaps = !CapsOnly && Rows(font, lower, Opaque) is (var top, var bottom) && top > CapTop && bottom <= CapBottom;

        // The letters' ink, split into the pixels at a stroke's edge and those inside it.
        var ink = new List<(float Lum, int X, int Y)>();
        var edge = new List<(float Lum, int X, int Y)>();
        foreach (var c in Letters.Where(Has))
            for (var y = 0; y < font.Height; y++)
                for (var x = font.Left[c]; x < font.Left[c] + font.Widths[c]; x++)
                {
                    if (!Opaque(x, y))
                        continue;
                    var at = (y * p.Width + x) * 4;
                    var pixel = (0.3f * p.Rgba[at] + 0.59f * p.Rgba[at + 1] + 0.11f * p.Rgba[at + 2], x, y);
                    ink.Add(pixel);
                    // A pixel touching the cell's side or an empty neighbour lies on the edge.
                    bool inside = x > font.Left[c] && x < font.Left[c] + font.Widths[c] - 1 && y > 0 && y < font.Height - 1
                        && Opaque(x - 1, y) && Opaque(x + 1, y) && Opaque(x, y - 1) && Opaque(x, y + 1);
                    if (!inside)
                        edge.Add(pixel);
                }

        // An outline is an edge clearly darker than the strokes it rings: under half their brightness.
        var strokes = ink.Except(edge).ToList();
        bool edged = strokes.Count > 0 && edge.Count > 0 && edge.Average(e => e.Lum) < strokes.Average(s => s.Lum) / 2;
        Fill = FillOf(edged ? strokes : ink, p, edged);
        Outline = edged ? Mean(p, edge) : null;

        // The shadow is the colour of the shadow picture's ink under the letters.
        var shadow = font.Shadow;
        List<(float Lum, int X, int Y)> shade = shadow is null ? [] : Letters.Where(Has)
            .SelectMany(c => Enumerable.Range(0, font.Height).SelectMany(y => Enumerable.Range(font.Left[c], font.Widths[c]).Select(x => (Lum: 0f, X: x, Y: y))))
            .Where(t => shadow.Rgba[(t.Y * shadow.Width + t.X) * 4 + 3] > 0).ToList();
        Shadow = shade.Count > 0 ? Mean(shadow!, shade) : null;
        Plate = PlateOf(font, Opaque);
    }

    /// <summary>The first and last rows the ink of some letters reaches; none where they draw nothing.</summary>
    private static (int Top, int Bottom)? Rows(FontImage font, string letters, Func<int, int, bool> opaque)
    {
        int top = font.Height, bottom = -1;
        foreach (var c in letters.Where(c => c < font.Widths.Count))
            for (var y = 0; y < font.Height; y++)
                for (var x = font.Left[c]; x < font.Left[c] + font.Widths[c]; x++)
                    if (opaque(x, y))
                        (top, bottom) = (Math.Min(top, y), Math.Max(bottom, y));
        return bottom < 0 ? null : (top, bottom);
    }

    /// <summary>The average colour of some pixels of a picture.</summary>
    private static (byte R, byte G, byte B) Mean(TextureImage p, List<(float Lum, int X, int Y)> pixels)
    {
        byte Channel(int k) => (byte)Math.Round(pixels.Average(t => p.Rgba[(t.Y * p.Width + t.X) * 4 + k]));
        return (Channel(0), Channel(1), Channel(2));
    }
}
