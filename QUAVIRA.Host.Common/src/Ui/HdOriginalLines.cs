using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// The hand-drawn glyphs at runtime, with no scaling library and no baked files:
/// the unscaled text of a line is composed once from the glyph cells, magnified by
/// Scale2x (EPX) three times -- each pass doubles, and the corner colours are
/// chosen by the neighbour rule, keeping the diagonals pixel-art straight -- and the
/// result taken down to the sharp buffer size with a 4x4 box filter weighted by
/// alpha. Cached per line and size, so the work happens once per distinct text.
/// </summary>
internal sealed class HdOriginalLines {
	/// <summary>
	/// Three Scale2x passes magnify by 8. Mostly caps how many textures are cached.
	/// </summary>
	const int Bits = 3, Mostly = 4096;

	readonly Dictionary<(FontImage font, string line, bool tables, int w, int h), TextureImage> made = new();

	/// <summary>
	/// Blits <paramref name="line"/> at design-space (<paramref name="x"/>, <paramref name="y"/>)
	/// through the placement, from the strip it was baked from.
	/// </summary>
	public void Draw(ICanvas canvas, UiPlacement place, FontImage font, TextureImage strip, string line,
			int x, int y, (byte r, byte g, byte b) tint) {
		if (line.Length == 0) {
			return;
		}
		// One empty cell on each side, matching Compose's offset of 1. The origin moves back by
		// one design unit to match.
		int width = font.Width(line) + 2, height = font.Height + 2;
		Draw(canvas, font, strip, line,
			place.ToCanvas(x - 1.0f, y - 1.0f, x - 1 + width, y - 1 + height), tint);
	}

	/// <summary>
	/// Blits <paramref name="line"/> at an exact, possibly fractional origin, sized
	/// by the placement's scale; the texture rounds to the canvas grid as the
	/// integer-origin path does.
	/// </summary>
	public void DrawAt(ICanvas canvas, UiPlacement place, FontImage font, TextureImage strip, string line,
			float x, float y, (byte r, byte g, byte b) tint) {
		if (line.Length == 0) {
			return;
		}
		int width = font.Width(line) + 2, height = font.Height + 2;
		// The one-cell border, expressed in canvas units at the placement's scale.
		float inset = place.Scale;
		Draw(canvas, font, strip, line,
			(x - inset, y - inset, x - inset + width * inset, y - inset + height * inset), tint);
	}

	void Draw(ICanvas canvas, FontImage font, TextureImage strip, string line,
			(float X, float Y, float Right, float Bottom) at, (byte r, byte g, byte b) tint) {
		int width = font.Width(line) + 2, height = font.Height + 2;
		float density = canvas.Density;
		// Origin and size are snapped to device pixels, so the texture is exactly cw × ch and maps
		// one texel per pixel under nearest sampling.
		float left = MathF.Round(at.X * density), top = MathF.Round(at.Y * density);
		int cw = (int)MathF.Round(at.Right * density) - (int)left;
		int ch = (int)MathF.Round(at.Bottom * density) - (int)top;
		if (cw <= 0 || ch <= 0) {
			return;
		}
		// a strip other than the font's own picture gets a texture of its own
		var key = (font, line, strip != font.Picture, cw, ch);
		if (!this.made.TryGetValue(key, out TextureImage made)) {
			// At the cap, the whole cache is dropped rather than trimmed. Later lines are rebuilt
			// on demand.
			if (this.made.Count >= Mostly) {
				this.made.Clear();
			}
			uint[] big = Compose(font, strip, line, width, height);
			for (int step = 0; step < Bits; step++) {
				// The size doubles each pass. For example, a width of 10 becomes 20, then 40, then
				// 80, which is width << Bits.
				big = Scale2x(big, width << step, height << step);
			}
			made = Down(big, width << Bits, height << Bits, cw, ch);
			this.made[key] = made;
		}
		// Coordinates are divided back by density so the blit lands on the snapped device pixels.
		canvas.Image(made, 0, 0, cw, ch, left / density, top / density, (left + cw) / density,
			(top + ch) / density, tint, Sampling.Nearest);
	}

	static uint[] Compose(FontImage font, TextureImage strip, string line, int width, int height) {
		var buffer = new uint[width * height];
		int at = 1;
		foreach (char ch in line) {
			// Characters beyond the width table are drawn as '?'.
			char code = ch < font.Widths.Count ? ch : '?';
			for (int row = 0; row < font.Height; row++)
			for (int column = 0; column < font.Widths[code]; column++) {
				// The strip is row-major RGBA at 4 bytes per pixel, and the glyph's columns start
				// at Left[code].
				int i = (row * strip.Width + font.Left[code] + column) * 4;
				// Packed with R in the low byte and A in the top byte, the layout Down unpacks.
				buffer[(row + 1) * width + at + column] = (uint)(
					strip.Rgba[i] | strip.Rgba[i + 1] << 8 | strip.Rgba[i + 2] << 16 | strip.Rgba[i + 3] << 24);
			}
			at += font.Widths[code] + font.Spacing;
		}
		return buffer;
	}

	/// <summary>EPX: 2x. Each quarter takes the colour of the two orthogonal
	/// neighbours it borders when they match and differ from the other two,
	/// otherwise the centre.</summary>
	static uint[] Scale2x(uint[] src, int width, int height) {
		// Edge clamping makes a neighbour outside the buffer equal to the edge cell itself.
		uint At(int x, int y) => src[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
		var dst = new uint[width * height * 4];
		for (int y = 0; y < height; y++)
		for (int x = 0; x < width; x++) {
			uint e = At(x, y), a = At(x, y - 1), c = At(x + 1, y), d = At(x - 1, y), b = At(x, y + 1);
			// Source row y becomes destination rows 2y and 2y + 1, each 2 × width wide.
			int o = 2 * y * 2 * width;
			dst[o + 2 * x] = d == a && d != b && a != c ? a : e;
			dst[o + 2 * x + 1] = a == c && a != d && c != b ? c : e;
			dst[o + 2 * width + 2 * x] = b == d && b != c && d != a ? d : e;
			dst[o + 2 * width + 2 * x + 1] = c == b && c != a && b != d ? b : e;
		}
		return dst;
	}

	/// <summary>The smoother: the large buffer to the sharp one, each output cell
	/// from 4x4 samples, colour weighted by alpha and alpha their mean.</summary>
	static TextureImage Down(uint[] big, int bw, int bh, int ow, int oh) {
		var rgba = new byte[ow * oh * 4];
		for (int y = 0; y < oh; y++)
		for (int x = 0; x < ow; x++) {
			float r = 0, g = 0, b = 0, weight = 0;
			for (int j = 0; j < 4; j++)
			for (int i = 0; i < 4; i++) {
				// Samples sit at the centres of a 4 × 4 grid within the output cell. With bh = 80
				// and oh = 40, row 0 reads big rows 0, 0, 1 and 1.
				int sy = Math.Min(bh - 1, (int)((y + (j + .5f) / 4) * bh / oh));
				int sx = Math.Min(bw - 1, (int)((x + (i + .5f) / 4) * bw / ow));
				uint sample = big[sy * bw + sx];
				float a = (sample >> 24) / 255f;
				r += (sample & 255) * a;
				g += (sample >> 8 & 255) * a;
				b += (sample >> 16 & 255) * a;
				weight += a;
			}
			int o = (y * ow + x) * 4;
			// A cell whose samples are all transparent stays zero, which also avoids dividing by
			// zero.
			if (weight > 0) {
				rgba[o] = (byte)(r / weight);
				rgba[o + 1] = (byte)(g / weight);
				rgba[o + 2] = (byte)(b / weight);
				// Alpha is the mean of 16 samples. For example, 8 opaque samples give 8 / 16 × 255
				// = 127.
				rgba[o + 3] = (byte)(weight / 16 * 255);
			}
		}
		return new(ow, oh, rgba);
	}
}
