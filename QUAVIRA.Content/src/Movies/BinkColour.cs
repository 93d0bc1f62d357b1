/*
 * Converts a decoded frame's three planes to RGBA, writing one output row per row of the first
 * plane. The second and third planes are read at half width and half height. Each channel adds a
 * brightness term to colour terms taken from 256-entry tables, then clamps to 0–255. Alpha is
 * always 255.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace QUAVIRA.Content.Movies;

/// <summary>Converts a decoded frame's Y/U/V planes to 32-bit RGBA.</summary>
public static class BinkColour
{
    private const int Black = 16;
    private const int Middle = 128;

    /// <summary>
    /// Brightness counts up from 16, and 16 or below gives 0. Y 235 gives 219 × 38154 / 32768 =
    /// 254.
    /// </summary>
    private static readonly ImmutableArray<int> Brightness = Table(
        i => Math.Max(i - Black, 0) * 38154);
    private static readonly ImmutableArray<int> RedFromRed = Table(i => (i - Middle) * 52299);
    private static readonly ImmutableArray<int> BlueFromBlue = Table(i => (i - Middle) * 66101);
    private static readonly ImmutableArray<int> GreenFromBlue = Table(i => (Middle - i) * 12837);
    private static readonly ImmutableArray<int> GreenFromRed = Table(i => (Middle - i) * 26639);

    public static void ToRgba(BinkVideo video, Span<byte> rgba)
    {
        BinkPlane y = video.Planes[0], u = video.Planes[1], v = video.Planes[2];
        for (var row = 0; row < y.Height; row++)
        {
            Span<byte> ys = y.Samples.AsSpan(row * y.Stride, y.Width),
                us = u.Samples.AsSpan(row / 2 * u.Stride, u.Width),
                vs = v.Samples.AsSpan(row / 2 * v.Stride, v.Width);
            // Output rows are packed at Width × 4 bytes, so rgba must hold at least Width × Height
            // × 4 bytes.
            Span<byte> output = rgba.Slice(row * y.Width * 4, y.Width * 4);
            for (var x = 0; x < ys.Length; x++)
            {
                var brightness = Brightness[ys[x]];
                // Each chroma sample serves a 2×2 square of pixels.
                var ur = us[x / 2];
                var vr = vs[x / 2];
                output[x * 4] = Limit(brightness + RedFromRed[vr]);
                output[x * 4 + 1] = Limit(brightness + GreenFromBlue[ur] + GreenFromRed[vr]);
                output[x * 4 + 2] = Limit(brightness + BlueFromBlue[ur]);
                output[x * 4 + 3] = 255;
            }
        }
    }

    private static byte Limit(int value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>
    /// Each product is divided by 32768 as it goes into the table, truncating toward zero. A chroma
    /// value of 128 gives 0 in every colour table.
    /// </summary>
    private static ImmutableArray<int> Table(Func<int, int> product) =>
        ImmutableCollectionsMarshal.AsImmutableArray(
            Enumerable.Range(0, 256).Select(i => product(i) / 32768).ToArray());
}
