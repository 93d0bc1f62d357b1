/*
 * Lays town hub screen areas out for a screen wider by extra pixels. Spanning areas (any view, and
 * text starting at or below PulledTop with Left in ViewLeft up to BarRightEnd) keep their left
 * edge and grow on the right by extra. Other areas either shift right by extra or stay put,
 * depending on where they sit. Narrow reverses Widen.
 */
namespace QUAVIRA.Core.Screens;

public static class WideTownHub
{
    public const int ViewLeft = 100;
    public const int PanelLeft = 540;
    public const int ViewBottom = 374;
    public const int BarRightEnd = 500;
    public const int PulledTop = 289;
    private const int ScreenCentre = 320;

    /// <summary>
    /// Half the extra width, rounded down by integer division: an extra of 81 gives 40.
    /// </summary>
    public static int Side(int extra) => extra / 2;

    public static ScreenArea Widen(ScreenArea a, ScreenElementKind kind, int extra) =>
        !Spans(a, kind)
            ? Moved(a, Shift(a, extra))
            : a with
            {
                Right = a.Right + extra
            };

    public static ScreenElement Widen(ScreenElement e, int extra) =>
        extra == 0 ? e : e with { Area = Widen(e.Area, e.Kind, extra) };

    public static ScreenArea Narrow(ScreenArea a, ScreenElementKind kind, int extra)
    {
        ScreenArea spanned = a with
        {
            Right = a.Right - extra
        };
        if (Spans(spanned, kind))
        {
            return spanned;
        }

        // Same choice as Shift, but the panel, centre and bar thresholds are raised by extra
        // because widened areas already sit that far right; the ViewLeft test is not raised
        // because areas left of ViewLeft never move.
        int drift = a.Left >= PanelLeft + extra
            ? extra
            : a.Left < ViewLeft
                ? 0
                : a.Top < ViewBottom
                    ? (a.Left + a.Right) / 2 > ScreenCentre + extra
                        ? extra
                        : 0
                    : a.Left >= BarRightEnd + extra
                        ? extra
                        : 0;
        return Moved(a, -drift);
    }

    private static bool Spans(ScreenArea a, ScreenElementKind kind) =>
        kind == ScreenElementKind.View ||
        (
            kind == ScreenElementKind.Text &&
            a.Top >= PulledTop &&
            a.Left >= ViewLeft &&
            a.Left < BarRightEnd
        );

    /// <summary>
    /// Examples: Left 400, Right 500, Top 100 is above ViewBottom with centre 450 past 320, so it
    /// moves by extra; Left 200, Right 300 has centre 250 and stays.
    /// </summary>
    private static int Shift(ScreenArea a, int extra)
    {
        if (a.Left >= PanelLeft)
        {
            return extra;
        }

        return a.Left < ViewLeft
            ? 0
            : a.Top < ViewBottom
                ? (a.Left + a.Right) / 2 > ScreenCentre
                    ? extra
                    : 0
                : a.Left >= BarRightEnd
                    ? extra
                    : 0;
    }

    /// <summary>
    /// A zero shift returns the same area unchanged.
    /// </summary>
    private static ScreenArea Moved(ScreenArea a, int dx) =>
        dx == 0 ? a : new ScreenArea(a.Left + dx, a.Top, a.Right + dx, a.Bottom);
}
