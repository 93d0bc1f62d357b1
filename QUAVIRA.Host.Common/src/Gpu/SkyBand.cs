using QUAVIRA.HostApi;

namespace QUAVIRA.Host.Common.Gpu;

/// <summary>The host-built sky band's colours -- each 565 texel's channels shifted by how far the sky
/// colour lies from the day colour.</summary>
internal static class SkyBand
{
    /// <summary>
    /// A sky colour equal to these values shifts nothing, and the band draws as stored.
    /// </summary>
    private const int DayRed = 48, DayGreen = 104, DayBlue = 192;

    /// <summary>The colour a sky band texel draws, mixed towards the sky colour by the dimming
    /// colour's channels when there is one.</summary>
    public static SceneColor Colour(ushort pixel, SceneColor sky, SceneColor? dim)
    {
        // The 565 channels are scaled to 8 bits: red and blue by 8, green by 4.
        return new(Channel((pixel >> 11) * 8, sky.R - DayRed, sky.R, dim?.R, 3),
            Channel((pixel >> 5 & 63) * 4, sky.G - DayGreen, sky.G, dim?.G, 2),
            Channel((pixel & 31) * 8, sky.B - DayBlue, sky.B, dim?.B, 3));
    }

    /// <summary>One shifted channel, with its dropped low bits filled from its high ones.</summary>
    private static byte Channel(int texel, int shift, int sky, int? weight, int dropped)
    {
        int colour = texel + shift;
        // With a dimming weight the texel is mixed towards the sky colour, the weight out of 256.
        if (weight is { } mix)
        {
            // Weight 256 gives the sky colour, and weight 0 leaves the shifted texel.
            colour = (mix * sky >> 8) + ((256 - mix) * colour >> 8);
        }
        int bits = Math.Clamp(colour, 0, 255) >> dropped;
        // Copying the top bits into the dropped ones keeps full scale at 255: 31 << 3 | 31 >> 2 =
        // 255.
        return (byte)(bits << dropped | bits >> 8 - dropped - dropped);
    }
}
