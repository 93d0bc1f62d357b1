using QUAVIRA.Core.Screens;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// The wide window's places: the hub's classic places and where they move when the window is wider.
/// </summary>
public static class WideHubPlaces
{
    /// <summary>The picture's own left edge, and the panel's own left edge.</summary>
    public const int ViewLeft = 100;
    public const int PanelLeft = 540;

    public const int ViewBottom = 374;
    public const int PulledTop = 289;

    /// <summary>The classic strip beside a wide picture: the band beside it, half each side.</summary>
    public static int Side(int extra) => WideTownHub.Side(extra);

    /// <summary>
    /// A wide window's own place, from the classic one its layout started with.
    /// </summary>
    public static (int Left, int Top, int Right, int Bottom) Narrow(int left, int top, int right, int bottom, string kind, int extra)
    {
        // A kind name that is not a ScreenElementKind leaves the place where it is, unwidened.
        if (!Enum.TryParse(kind, out ScreenElementKind elementKind))
        {
            return (left, top, right, bottom);
        }

        // The moved area uses the same rules as the hub's own widened places, so both agree for
        // the same extra width.
        ScreenArea area = WideTownHub.Narrow(new ScreenArea(left, top, right, bottom), elementKind, extra);

        return (area.Left, area.Top, area.Right, area.Bottom);
    }
}
