using StbTrueTypeSharp;
using static StbTrueTypeSharp.StbTrueType;

namespace QUAVIRA.Launcher;

// A TrueType file pinned for stb_truetype, with the lender font that supplies its borrowed characters.
internal sealed class TrueTypeFont : IDisposable
{
    private System.Runtime.InteropServices.GCHandle _pin;

    // Characters drawn from the Lender font instead of this one. Empty by default.
    public string BorrowedCharacters { get; init; } = "";

    public unsafe TrueTypeFont(byte[] file)
    {
        // stb_truetype reads the font through this pointer for as long as the font is used, so the
        // array must stay pinned until Dispose.
        _pin = System.Runtime.InteropServices.GCHandle.Alloc(file, System.Runtime.InteropServices.GCHandleType.Pinned);
        var at = (byte*)_pin.AddrOfPinnedObject();
        Info = new stbtt_fontinfo();
        if (stbtt_InitFont(Info, at, stbtt_GetFontOffsetForIndex(at, 0)) == 0)
        {
            // The pin is freed here because no Dispose will follow a throwing constructor.
            _pin.Free();
            throw new InvalidDataException("not a TrueType font");
        }
    }

    public stbtt_fontinfo Info { get; }

    public TrueTypeFont Lender { get; init; }

    /// <summary>
    /// Glyph index 0 is the missing glyph, so 0 means the font lacks the character.
    /// </summary>
    public bool Has(int codepoint) => stbtt_FindGlyphIndex(Info, codepoint) != 0;

    public void Dispose()
    {
        if (_pin.IsAllocated) _pin.Free();
    }
}

// One pixel size of a TrueType face. A fallback face supplies the glyphs this font lacks; the run draws that
// face's character at this face's pen.
internal sealed class TextFace
{
    private readonly TrueTypeFont _font;
    private readonly TextFace _fallback;
    private readonly float _scale;
    private readonly float _pixelsPerEm;
    private TextFace _lender;
    private readonly Dictionary<int, Glyph> _glyphs = new();

    public unsafe TextFace(TrueTypeFont font, float pixelsPerEm, TextFace? fallback)
    {
        _font = font;
        _fallback = fallback;
        _pixelsPerEm = pixelsPerEm;
        _scale = stbtt_ScaleForMappingEmToPixels(font.Info, pixelsPerEm);
        int ascent, descent, linegap;
        stbtt_GetFontVMetrics(font.Info, &ascent, &descent, &linegap);
        Ascent = (int)Math.Round(ascent * _scale);
        // the whole line: ascent, descent and line gap, scaled, then rounded once.
        LineHeight = (int)Math.Round((ascent - descent + linegap) * _scale);
    }

    public int Ascent { get; }

    public int LineHeight { get; }

    public int Measure(ReadOnlySpan<char> text)
    {
        var width = 0;
        for (var i = 0; i < text.Length; i++) width += Advance(text, i);
        return width;
    }

    public int Draw(Canvas canvas, ReadOnlySpan<char> text, int x, int y, uint colour, int shadow = 0,
        uint shadowColour = 0)
    {
        // The shadow is drawn first so the text lies on top of it.
        if (shadow > 0) DrawRun(canvas, text, x + shadow, y + shadow, shadowColour);
        return DrawRun(canvas, text, x, y, colour);
    }

    // Lines that fit the width: words, newlines kept, a word that finds no room taking a line of its own past
    // the width rather than being split.
    public IReadOnlyList<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                // The first word on a line is always taken, even when it is wider than the limit.
                // Split(' ') keeps repeated spaces as empty words, and empty text still gives one
                // empty line.
                var next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && Measure(next.AsSpan()) > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = next;
            }

            lines.Add(line);
        }

        return lines;
    }

    // Each character's coverage blended at the pen, on this face's baseline, then the pen advanced.
    private int DrawRun(Canvas canvas, ReadOnlySpan<char> text, int x, int y, uint colour)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var (face, glyph) = Of(text[i]);
            var penY = y + Ascent + glyph.OffsetY;
            if (glyph.Width > 0 && glyph.Height > 0)
            {
                for (var row = 0; row < glyph.Height; row++)
                for (var col = 0; col < glyph.Width; col++)
                {
                    var c = glyph.Coverage[row * glyph.Width + col];
                    if (c != 0) canvas.Blend(x + glyph.OffsetX + col, penY + row, colour, c);
                }
            }

            // This is the same Advance that Measure sums, so measured and drawn widths agree.
            x += Advance(text, i);
        }

        return x;
    }

    // The rounded advance of the face that holds the glyph, plus the rounded kerning of the pair when this face
    // holds both characters.
    private int Advance(ReadOnlySpan<char> text, int i)
    {
        var (face, advance) = Of(text[i]);
        var w = advance.Advance;
        // Kerning applies only when this font holds both characters, and it is rounded per pair,
        // so a run's width is a sum of rounded steps.
        if (face == this && i + 1 < text.Length && _font.Has(text[i + 1]))
            w += (int)Math.Round(stbtt_GetCodepointKernAdvance(_font.Info, text[i], text[i + 1]) * _scale);
        return w;
    }

    // A borrowed character comes from the lender's face, sized and advanced as itself; a character this font
    // lacks comes from the fallback; anything else is this face's own glyph, rasterised once and cached.
    private (TextFace Face, Glyph Metrics) Of(char c)
    {
        var lender = _font.Lender;
        if (lender != null && _font.BorrowedCharacters.Contains(c))
        {
            // The lender's face is created once, at the same pixel size and with no fallback of
            // its own.
            _lender ??= new TextFace(lender, _pixelsPerEm, null);
            return _lender.Of(c);
        }
        // A space never goes to the fallback, so it keeps this face's advance even when the font
        // lacks it.
        if (!_font.Has(c) && c != ' ' && _fallback != null) return _fallback.Of(c);
        // Only this face's own glyphs are cached here; borrowed and fallback glyphs are cached by
        // their own faces.
        if (!_glyphs.TryGetValue(c, out var glyph)) glyph = _glyphs[c] = Rasterise(c);
        return (this, glyph);
    }

    private unsafe Glyph Rasterise(int c)
    {
        int advance, bearing;
        stbtt_GetCodepointHMetrics(_font.Info, c, &advance, &bearing);
        int width, height, offsetX, offsetY;
        var bitmap = stbtt_GetCodepointBitmap(_font.Info, _scale, _scale, c, &width, &height, &offsetX, &offsetY);
        // A glyph without a bitmap, such as a space, gets empty coverage and only advances the
        // pen.
        var coverage = new byte[Math.Max(0, width * height)];
        if ((nint)bitmap != 0)
        {
            // The coverage is copied into a managed array so the native bitmap can be freed at
            // once.
            new ReadOnlySpan<byte>(bitmap, coverage.Length).CopyTo(coverage);
            stbtt_FreeBitmap(bitmap, null);
        }

        return new Glyph((int)Math.Round(advance * _scale), offsetX, offsetY, width, height, coverage);
    }

    private sealed record Glyph(int Advance, int OffsetX, int OffsetY, int Width, int Height, byte[] Coverage);
}
