using QUAVIRA.HostApi;
using QUAVIRA.Recording.Marks;

namespace QUAVIRA.Host.Common;

/// <summary>
/// The part of a surface a mark needs: asks about the walked scene, draws on top of it,
/// and screenshots it.
/// </summary>
internal interface IMarkSurface
{
    IWalkDrawing Drawing { get; }
    /// <summary>
    /// The one settable member: a mark can switch inspecting on or off.
    /// </summary>
    bool Inspecting { get; set; }
    string ScreenName { get; }
    string CameraLine();
    string RendererName { get; }

    /// <summary>The surface at its size, as one RGBA frame.</summary>
    (int Width, int Height, byte[] Rgba)? Screenshot();

    /// <summary>Where a window pixel lies in the surface's screen.</summary>
    (int X, int Y) ScreenPoint((int X, int Y) windowPixel);

    /// <summary>What the surface points at, at a screen point and a pick number.</summary>
    PointFacts FactsAt((int X, int Y) screenPoint, int pick);

    /// <summary>Shows the surface again with a caller's own drawing over it at the cursor,
    /// returning how many pixels the drawing changed there.</summary>
    int DrawAgain((int X, int Y) cursor, Action<ICanvas> over);

    /// <summary>The pick number set at the cursor last frame, -1 without one.</summary>
    int LastPick { get; }

    /// <summary>What to draw over the surface while inspecting at a window pixel.</summary>
    Action<ICanvas> InspectOver((int X, int Y) windowPixel);
}

/// <summary>What became of a mark.</summary>
internal enum MarkOutcome
{
    /// <summary>Not handled here, goes on down the chain.</summary>
    Going,

    /// <summary>Handled, into the file.</summary>
    Added,

    /// <summary>Handled, dropped without a trace.</summary>
    Dropped,
}
