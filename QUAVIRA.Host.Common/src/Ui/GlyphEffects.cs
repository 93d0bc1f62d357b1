namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// Two grid stages on the raw coverage buffer, before any colour: dilation
/// thickens the shape outwards, extrusion copies the lit shape down-right.
/// </summary>
internal static class GlyphEffects {
	/// <summary>
	/// Thicken outward: per buffer cell the maximum of source coverage × fractional
	/// coverage of the disc, so a partly covered cell counts partly. The buffer
	/// grows by <paramref name="pad"/> cells on each side, its origin moving.
	/// </summary>
	public static float[] Dilate(float[] cover, int w, int h, float r, int pad) {
		// The output grows by pad cells on each side, so output (x, y) lies over source (x - pad,
		// y - pad).
		int W = w + 2 * pad, H = h + 2 * pad;
		float[] outBuf = new float[W * H];
		int reach = (int)MathF.Ceiling(r);
		for (int y = 0; y < H; y++) {
			for (int x = 0; x < W; x++) {
				float best = 0;
				for (int dy = -reach; dy <= reach; dy++)
				for (int dx = -reach; dx <= reach; dx++) {
					int sx = x - pad + dx, sy = y - pad + dy;
					if (sx < 0 || sy < 0 || sx >= w || sy >= h) {
						continue;
					}
					// Disc coverage at distance d is r + 0.5 - d, clamped to 0..1. For r = 1.5: d
					// = 0 or 1 gives 1, a diagonal (d ≈ 1.41) gives 0.59, and d = 2 gives 0.
					float part = Math.Clamp(r + .5f - MathF.Sqrt(dx * dx + dy * dy), 0, 1);
					best = MathF.Max(best, cover[sy * w + sx] * part);
				}
				outBuf[y * W + x] = best;
			}
		}
		return outBuf;
	}

	/// <summary>
	/// Extrude down-right: the lit shape copied 1 to <paramref name="depth"/> cells
	/// towards +x,+y, each buffer cell keeping the maximum coverage of the copies
	/// over it.
	/// </summary>
	public static float[] Extrude(float[] cover, int w, int h, int depth) {
		int W = w + depth, H = h + depth;
		float[] outBuf = new float[W * H];
		for (int layer = 1; layer <= depth; layer++) {
			for (int y = 0; y < h; y++) {
				for (int x = 0; x < w; x++) {
					// The largest index is x = w - 1 + depth, which is still inside W. The
					// unshifted shape (layer 0) is not copied.
					int i = (y + layer) * W + x + layer;
					outBuf[i] = MathF.Max(outBuf[i], cover[y * w + x]);
				}
			}
		}
		return outBuf;
	}
}
