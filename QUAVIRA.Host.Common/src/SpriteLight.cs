namespace QUAVIRA.Host.Common;

/// <summary>A creature's brightness, and the fade of a light - the same answer to the spec's sprite-lighting formulae (spec §2.3).</summary>
/// <remarks>
/// <para>
/// Its own so that the GPU renderer's vertex color and the software
/// rasterizer's palette shading are the same figures.
/// </para>
/// </remarks>
public static class SpriteLight
{
    /// <summary>The brightest shading level the palettes hold; a fully lit creature stands at it.</summary>
    public const int Brightest = 31;

    /// <summary>The distance fade's two coefficients: the distance the fade starts at, and its slope per unit of distance (spec §2.3).</summary>
    public static (float Spread, float Gain) Fade(float farthest, float nearest) => (nearest, (float)(1.0 / ((double)farthest - nearest)));

    /// <summary>One light's brightness after the distance fade (spec §2.3).</summary>
    /// <remarks>
    /// Where <paramref name="perPixel"/> is set the fade is left to the per
    /// pixel shading and the light comes back as it is.
    /// </remarks>
    public static float Faded(float light, float distance, float start, float slope, bool perPixel = false)
    {
        if (perPixel) return light;
        // A distance nearer than the start is not faded. Example: nearest 2 and farthest 10 give a
        // slope of 0.125, so a distance of 6 gives 0.5 of the light.
        var behind = distance - start;
        // There is no upper bound here: beyond the farthest distance the factor turns negative,
        // and Level's clamp catches it.
        if (behind < 0f) behind = 0f;
        return (float)((1.0 - (double)slope * behind) * light);
    }

    /// <summary>The palette level a sprite is shaded at: the sprite's light adjusted by the frame's, faded over the sprite's own distance where its light is not fixed whole (specs §2.3, §6.2).</summary>
    public static int Level(sbyte light, int adjust, bool fullLight, float depth, float start, float slope, bool perPixel = false)
    {
        // Full light ignores both the sprite's light and the fade.
        if (fullLight) return Brightest;
        // a negative light is a fixed level, left unfaded (spec §2.3)
        if (light < 0) return (sbyte)-light;   // -128 wraps back to itself
        // The sbyte cast keeps only the low 8 bits before the clamp, so 300 becomes 44. NaN or an
        // out-of-range value becomes int.MinValue, whose low byte gives 0.
        return Math.Clamp((int)(sbyte)Chop(Faded(adjust + light, depth, start, slope, perPixel)), 0, Brightest);
    }

    // the original's conversion reads the value as signed 32 bits, the smallest
    // value where it falls out of range (spec §5.2 'The brightness')
    private static int Chop(double value) =>
        double.IsNaN(value) || Math.Truncate(value) is < int.MinValue or > int.MaxValue
            ? int.MinValue
            : (int)Math.Truncate(value);
}
