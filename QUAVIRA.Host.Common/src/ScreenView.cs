using QUAVIRA.Recording.Marks;

namespace QUAVIRA.Host.Common;

/// <summary>A screen of its own as a marking surface: its drawing, its name and what was
/// recorded with it, redrawn through the given action.</summary>
internal sealed class ScreenView(IHostWindow window, IWalkDrawing drawing, string name, string recording, bool hasInterface, Action<(int X, int Y)> redraw) : IMarkSurface
{
    public IWalkDrawing Drawing { get; } = drawing;

    /// <summary>Whether the screen is being inspected.</summary>
    public bool Inspecting { get; set; }

    public string ScreenName { get; } = name;
    public string RendererName => Drawing.Name;
    /// <summary>
    /// -1 stands for no pick; this view never has one.
    /// </summary>
    public int LastPick => -1;

    public string? CameraLine() => recording;

    public (int Width, int Height, byte[] Rgba)? Screenshot()
    {
        return Drawing.Presented();
    }

    public (int X, int Y) ScreenPoint((int X, int Y) windowPixel)
        => Drawing.ToScreen(windowPixel.X, windowPixel.Y, window.Pixels);

    public PointFacts FactsAt((int X, int Y) screenPoint, int pick)
        => (hasInterface ? InterfaceFacts.At(Drawing, screenPoint) : null) ?? PointFacts.Nothing with { Kind = ScreenName + (hasInterface ? " (no element here)" : " (a picture, no elements)") };

    /// <summary>Keeps the skin's drawn elements, sets what is drawn over the screen and
    /// lets it draw again; a screen of its own has no pick.</summary>
    public int DrawAgain((int X, int Y) cursor, Action<ICanvas>? over)
    {
        // Set before the redraw, so the elements that redraw lays down stay available to
        // ElementAt.
        if (Drawing.Skin is { } skin) skin.KeepsElements = true;
        Drawing.Over = over;
        redraw(cursor);
        // -1 matches LastPick: no pick.
        return -1;
    }

    /// <summary>Keeps the skin's drawn elements and gives a drawing of what is at the
    /// pointed spot, in a box at that spot.</summary>
    public Action<ICanvas>? InspectOver((int X, int Y) windowPixel)
    {
        if (Drawing.Skin is { } skin) skin.KeepsElements = true;
        // The point is fixed when this is called, but the facts are looked up again at every draw
        // of the returned action.
        var point = ScreenPoint(windowPixel);
        return canvas => InterfaceFacts.Box(canvas, Drawing.Skin, FactsAt(point, -1).Lines(), point);
    }
}
