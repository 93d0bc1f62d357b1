using QUAVIRA.Host.Common.Ui;
using QUAVIRA.Recording.Marks;

namespace QUAVIRA.Host.Common;

/// <summary>A menu drawn over another screen as a marking surface: it shares the under
/// screen's drawing, shots and points, and draws the menu over it.</summary>
internal sealed class MenuOverView(IMarkSurface under, Action<ICanvas> menu, string name) : IMarkSurface
{
    public IWalkDrawing Drawing => under.Drawing;
    /// <summary>
    /// Forwarded, so the menu and the screen under it share one inspecting state.
    /// </summary>
    public bool Inspecting { get => under.Inspecting; set => under.Inspecting = value; }
    public string ScreenName => name;
    public string RendererName => under.RendererName;
    public int LastPick => under.LastPick;

    public string? CameraLine() => under.CameraLine();

    public (int Width, int Height, byte[] Rgba)? Screenshot() => under.Screenshot();

    public (int X, int Y) ScreenPoint((int X, int Y) windowPixel) => under.ScreenPoint(windowPixel);

    /// <summary>
    /// An element of the menu at the point wins; only where the menu has none are the under
    /// screen's facts used.
    /// </summary>
    public PointFacts FactsAt((int X, int Y) screenPoint, int pick)
        => InterfaceFacts.At(Drawing, screenPoint) ?? under.FactsAt(screenPoint, pick);

    /// <summary>Keeps the skin's drawn elements and draws the under screen again with the
    /// menu, and what the caller asks, over it. A walk under the menu gives its last pick;
    /// otherwise the under screen's answer is returned.</summary>
    public int DrawAgain((int X, int Y) cursor, Action<ICanvas>? over)
    {
        if (Drawing.Skin is { } skin) skin.KeepsElements = true;
        // A walk redraws through DrawUnder and reports its own last pick, not a value from
        // DrawAgain.
        if (under is WalkSession walking)
        {
            walking.DrawUnder(canvas =>
            {
                // The menu is drawn first, so what the caller adds, such as an inspect box, lands
                // on top of it.
                menu(canvas);
                over?.Invoke(canvas);
            });
            return walking.LastPick;
        }

        // The under screen is given WalkSession.OffPicture in place of the cursor passed in.
        return under.DrawAgain(WalkSession.OffPicture, canvas =>
        {
            menu(canvas);
            over?.Invoke(canvas);
        });
    }

    /// <summary>A drawing of what is at the pointed spot, in a box at that spot.</summary>
    public Action<ICanvas>? InspectOver((int X, int Y) windowPixel)
    {
        var point = ScreenPoint(windowPixel);
        return canvas => InterfaceFacts.Box(canvas, Drawing.Skin, FactsAt(point, -1).Lines(), point);
    }
}
