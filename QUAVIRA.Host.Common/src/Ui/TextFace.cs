using System.Runtime.InteropServices;
using StbTrueTypeSharp;
using QUAVIRA.Launcher.Drawing;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>One TrueType face for the classic layout: glyph lookup through the
/// OpenType single substitutions the face was opened with, optionally together
/// with a small-capitals feature (<see cref="Glyphs(string, bool)"/>), the
/// advances and kerning that feed the wrap, and the rasteriser.</summary>
internal sealed class TextFace {
	private readonly GCHandle pin;
	private readonly IReadOnlyDictionary<int, int> features, smallCaps;
	private readonly StbTrueType.stbtt_fontinfo info;

	public unsafe TextFace(string name, byte[] file, IReadOnlyCollection<string> features, string smallCaps) {
		Name = name;
		// The font info points into these bytes, so the array stays pinned while the face is in
		// use.
		pin = GCHandle.Alloc(file, GCHandleType.Pinned);
		byte* p = (byte*)pin.AddrOfPinnedObject();
		var info = new StbTrueType.stbtt_fontinfo();
		if (StbTrueType.stbtt_InitFont(info, p, StbTrueType.stbtt_GetFontOffsetForIndex(p, 0)) == 0) {
			pin.Free();
			throw new InvalidDataException(name + ": not a TrueType font");
		}
		this.info = info;
		int x0, y0, x1, cy1;
		// Cap height is the height of the 'H' box in font units.
		StbTrueType.stbtt_GetCodepointBox(info, 'H', &x0, &y0, &x1, &cy1);
		CapUnits = cy1 - y0;
		int ascent, descent, gap;
		StbTrueType.stbtt_GetFontVMetrics(info, &ascent, &descent, &gap);
		// The font's descent is negative, so it is stored as a positive depth.
		Descent = -descent;
		// The scale for a 1-pixel em is 1 / unitsPerEm, so the reciprocal recovers it. Rounding
		// absorbs float error; for example, 2048 gives 1/2048.
		UnitsPerEm = (int)MathF.Round(1f / StbTrueType.stbtt_ScaleForMappingEmToPixels(info, 1));
		this.features = OpenTypeSingles.Of(file, features);
		// Without a small-caps feature, both lookups share the same map.
		this.smallCaps = smallCaps.Length == 0
			? this.features
			: OpenTypeSingles.Of(file, features.Concat([smallCaps]).ToArray());
	}

	public string Name { get; }
	public int CapUnits { get; }
	public int Descent { get; }
	public int UnitsPerEm { get; }

	/// <summary>The cmap maps the code point to a glyph (0 is .notdef).</summary>
	public bool Has(char c) => StbTrueType.stbtt_FindGlyphIndex(info, c) != 0;

	/// <summary>Shapes through the features the face was opened with (and with the
	/// small capitals when asked for), glyphs without a substitution staying as
	/// they are.</summary>
	public int[] Glyphs(string text, bool smallCaps) {
		var features = smallCaps ? this.smallCaps : this.features;
		var result = new int[text.Length];
		for (int i = 0; i < text.Length; i++) {
			// Each UTF-16 char is looked up on its own. A missing code point gives glyph 0, which
			// still goes through the substitution map.
			int glyph = StbTrueType.stbtt_FindGlyphIndex(info, text[i]);
			result[i] = features.TryGetValue(glyph, out int cap) ? cap : glyph;
		}
		return result;
	}

	public unsafe int Advance(int glyph) {
		int advance, side;
		StbTrueType.stbtt_GetGlyphHMetrics(info, glyph, &advance, &side);
		return advance;
	}

	public int Kern(int left, int right) => StbTrueType.stbtt_GetGlyphKernAdvance(info, left, right);

	/// <summary>Pen stops in font units, one more than the count: glyph i spans
	/// pens[i]..pens[i+1], the kerning to the next glyph included.</summary>
	public float[] Pens(IReadOnlyList<int> glyphs) {
		var pens = new float[glyphs.Count + 1];
		for (int i = 0; i < glyphs.Count; i++) {
			// The last glyph has no kerning. Advances of 500 and 600 with a kern of -40 give pens
			// 0, 460 and 1060.
			pens[i + 1] = pens[i] + Advance(glyphs[i])
				+ (i + 1 < glyphs.Count ? Kern(glyphs[i], glyphs[i + 1]) : 0);
		}
		return pens;
	}

	/// <summary>One glyph's coverage at the given scale and horizontal subpixel
	/// shift: box origin, extent, and alpha 0..255 row by row; all zero and empty
	/// for a blank glyph.</summary>
	public unsafe (int X0, int Y0, int Width, int Height, byte[] Cover) Rasterise(
			int glyph, float scaleX, float scaleY, float shift) {
		int x0, y0, x1, y1;
		// The shift is horizontal only. The box is in pixels with y pointing down, so y0 is
		// negative above the baseline.
		StbTrueType.stbtt_GetGlyphBitmapBoxSubpixel(info, glyph, scaleX, scaleY, shift, 0, &x0,
			&y0, &x1, &y1);
		int width = x1 - x0, height = y1 - y0;
		if (width <= 0 || height <= 0) {
			return (0, 0, 0, 0, []);
		}
		var cover = new byte[width * height];
		fixed (byte* buffer = cover) {
			// The stride equals the width, so rows are packed with no padding.
			StbTrueType.stbtt_MakeGlyphBitmapSubpixel(info, buffer, width, height, width, scaleX, scaleY,
				shift, 0, glyph);
		}
		return (x0, y0, width, height, cover);
	}
}
