namespace QUAVIRA.Host.Common.Gpu;

/// <summary>The arithmetic of QUAVIRA's fog -- an opacity that rises with depth in fixed steps until it
/// reaches its full strength.</summary>
public static class PixelFog
{
    /// <summary>The number of steps the fog's opacity rises in.</summary>
    public const int Tables = 16;

    /// <summary>The opacity of the fog drawn over a face at a camera-space depth, between zero and
    /// <c>percent</c>/255 -- zero within <c>full</c>, at its strength from <c>fade</c> on.</summary>
    public static float Amount(float depth, float full, float fade, int percent)
    {
        // When fade equals full, any deeper point takes the full-strength branch, so there is no
        // division by zero.
        if (depth <= full)
        {
            return 0f;
        }
        // With full 100, fade 200 and depth 150 the step is 8, so the opacity is 9/16 of
        // percent/255. Just past full it is already 1/16.
        int tables = depth >= fade ? Tables - 1 : Math.Min((int)((depth - full) / (fade - full) * Tables), Tables - 1);
        return (tables + 1) * (percent / 255f) / Tables;
    }
}
