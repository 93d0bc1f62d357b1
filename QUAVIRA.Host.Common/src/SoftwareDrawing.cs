using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common;

/// <summary>Draws a walk or a menu screen into the framebuffer, the skin and the overlays painted over in both (specs §3.1, §8, §9.1, §9.2).</summary>
internal sealed class SoftwareDrawing : IWalkDrawing, IDisposable
{
    private IHostWindow window;
    private SceneRenderer renderer;
    private Framebuffer target;

    /// <summary>Draws with <paramref name="renderer"/> into <paramref name="target"/>, shown in
    /// <paramref name="window"/>; a null window keeps the picture to itself.</summary>
    public SoftwareDrawing(IHostWindow window, SceneRenderer renderer, Framebuffer target)
    {
        this.window = window;
        this.renderer = renderer;
        this.target = target;
    }

    public string Name => "software renderer";

    public (int, int, byte[]) Picture => (target.Width, target.Height, target.Rgba);

    public string Counts => string.Empty;

    public int World(in SceneFrame scene, WalkOverlay overlay, in Gpu.ViewPoint view,
        string label, (int X, int Y)? cursor, bool pickInView = false)
    {
        renderer.Render(in scene, target);
        // The pick is read right after the scene is rendered and before any overlay is painted, so
        // the tag is the scene's. It is -1 when there is no cursor.
        var tag = cursor is { } x ? target.PickAt(x.X, x.Y) : -1;
        var canvas = new FramebufferCanvas(target);
        // A skin replaces the plain overlay painter entirely and is drawn at scale 1.
        if (Skin is { } painter)
            painter.World(overlay, canvas, 1, cursor.HasValue ? (cursor.Value.X, cursor.Value.Y) : null);
        else
            OverlayPainter.Paint(overlay, canvas);
        // This is painted last and before Show, so the host's drawing lies above both the skin and
        // the overlay.
        Over?.Invoke(canvas);
        window?.Show(target);
        return tag;
    }

    public void Screen(in ScreenFrame screen, (int X, int Y)? cursor = null)
    {
        var canvas = new FramebufferCanvas(target);
        if (Skin is { } painter)
            painter.Screen(in screen, canvas, 1, cursor.HasValue ? (cursor.Value.X, cursor.Value.Y) : null, Members, Values);
        else
            ScreenPainter.Paint(in screen, canvas);
        Over?.Invoke(canvas);
        window?.Show(target);
    }

    public void Movie(QUAVIRA.Runner.Assets.TextureImage frame)
    {
        // the movie's own frame, without the menu's ornament (spec §9.1)
        var canvas = new FramebufferCanvas(target);
        // Without a skin the movie is scaled sharp.
        Ui.MoviePainter.Paint(canvas, 1, frame, Skin?.Scaling ?? Ui.UiScaling.Sharp);
        Over?.Invoke(canvas);
        window?.Show(target);
    }

    /// <summary>The ornament the screen is painted with, or <c>null</c> where no host sets one (spec §9.1).</summary>
    public Ui.SkinPainter? Skin { get; set; }

    /// <summary>What is drawn over a frame's image, its coordinates in the host's own ahead of the window's scaling (spec §9.2).</summary>
    public Action<ICanvas>? Over { get; set; }

    /// <summary>Where each screened member's panel goes, read out by the ornament's layout (spec §9.1).</summary>
    public IReadOnlyList<MemberPanel> Members { get; set; } = [];

    /// <summary>What the slots read out - the rewards and their images that change while a match stands (spec §9.1).</summary>
    public PanelValues Values { get; set; } = PanelValues.Empty;

    /// <summary>The map's whole, tracked by the host from each (location, map update) pair (spec §8.3).</summary>
    public SceneFrame Scene { get; set; }

    /// <summary>A window position converted to the frame's space, the ornament's layout answering where the image lies (spec §9.1).</summary>
    public (int X, int Y) ToScreen(int x, int y, (int Width, int Height) window)
    {
        // Example: with a 1280x960 window and a 640x480 frame, x = 640 gives fx = 320. Math.Max(1,
        // ...) keeps a zero-sized window from dividing by zero.
        var fx = (float)(x * target.Width) / Math.Max(1, window.Width);
        var fy = (float)(y * target.Height) / Math.Max(1, window.Height);
        if (Skin is not { Placement: not null } skin)
        {
            // stretched over the frame: a 640x480 screen, whatever the frame's size
            return ((int)(fx * 640f / target.Width), (int)(fy * 480f / target.Height));
        }
        return skin.ToScreen(new FramebufferCanvas(target), fx, fy);
    }

    public void Dispose() { }

    /// <summary>
    /// These explicit interface members forward, so calls through the interface and calls on the
    /// class behave alike.
    /// </summary>
    int IWalkDrawing.World(in SceneFrame scene, WalkOverlay overlay, in Gpu.ViewPoint view,
        string label, (int X, int Y)? cursor, bool pickInView) => World(in scene, overlay, in view, label, cursor, pickInView);

    void IWalkDrawing.Screen(in ScreenFrame screen, (int X, int Y)? cursor) => Screen(in screen, cursor);
}
