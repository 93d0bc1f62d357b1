using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Host.Common;
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.Host.Common.Ui;
using QUAVIRA.Host.Sdl.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Sdl;

/// <summary>
/// Draws the walk's frames through the GPU renderer behind the <see cref="IWalkDrawing"/> seam: to the window when the device has one,
/// otherwise to an offscreen picture that is read back every frame.
/// </summary>
internal sealed class GpuDrawing : IWalkDrawing, IDisposable
{
    private readonly GpuDevice _gpu;
    private readonly GpuRenderer _renderer;
    private readonly (int Width, int Height) _pictureSize;
    private readonly bool _toWindow;
    private readonly bool _ownsDevice;

    /// <summary>
    /// The scene and viewpoint the last world frame drew to the window; null until one has been drawn and after any other kind of frame.
    /// <see cref="Presented"/> draws it again on demand.
    /// </summary>
    private (SceneFrame Scene, ViewPoint View)? _shownWorld;

    /// <summary>Whether world frames drawn offscreen are kept; <see cref="DiscardPictures"/> turns it off.</summary>
    public bool KeepPictures { get; set; } = true;

    /// <summary>The picture the last offscreen frame drew: width, height and pixels.</summary>
    public (int Width, int Height, byte[] Pixels) Picture { get; private set; } = (0, 0, []);

    public IReadOnlyList<MemberPanel> Members { get; set; } = [];
    public PanelValues Values { get; set; } = PanelValues.Empty;

    public unsafe GpuDrawing(
        GpuDevice gpu,
        SceneAssets assets,
        IReadOnlyList<string> modelNames,
        IReadOnlyList<string> bspNames,
        int width,
        int height,
        float gamma = 1f,
        int? clock = null,
        bool ownsDevice = true)
    {
        _gpu = gpu;
        _ownsDevice = ownsDevice;
        _renderer = new GpuRenderer(gpu, assets, modelNames, bspNames) { Gamma = gamma, Clock = clock };
        // Decided once from whether the device has a window. Size, World, Presented and ShowCanvas
        // all branch on it, so a device that gains or loses a window later is not followed.
        _toWindow = gpu.Window != null;
        _pictureSize = (width, height);
        Name = $"GPU ({gpu.Driver}, {gpu.SampleNumber}x MSAA, presents {gpu.PresentMode})";
    }

    public string Name { get; }

    public bool DrawsDebugViews => true;

    public void SetGamma(float gamma) => Gamma = gamma;

    /// <summary>Stops keeping the per-frame pictures; see <see cref="KeepPictures"/>.</summary>
    public void DiscardPictures() => KeepPictures = false;

    /// <summary>The gamma the renderer applies to the presented picture.</summary>
    public float Gamma { get => _renderer.Gamma; set => _renderer.Gamma = value; }

    /// <summary>The view distance the renderer draws with.</summary>
    public int RecordedViewDistance { get => _renderer.RecordedViewDistance; set => _renderer.RecordedViewDistance = value; }

    /// <summary>A one-line summary of the renderer's last-frame counts and totals, for traces.</summary>
    public string Counts
    {
        get
        {
            var (filled, resets, textureBytes, full) = _renderer.Totals;
            var (draws, triangles, copied) = _renderer.LastCounts;
            return $"gpu: last frame {draws} draws, {triangles:N0} triangles, {copied:N0} bytes copied; "
                + $"{filled} poses ({resets} arena resets, arena {full:P0} full), {textureBytes / 1048576.0:F1} MB of textures";
        }
    }

    /// <summary>True when drawing to a window whose device waits for the display refresh.</summary>
    public bool WaitsForRefresh => _toWindow && _gpu.WaitsForRefresh;

    /// <summary>The last frame's counts next to the device's two waits and the texture residency, for timing traces.</summary>
    public (int Triangles, double SubmitWaitMs, double FrameWaitMs, long TextureBytes) Costs =>
        (_renderer.LastCounts.Item3, _gpu.LastWaits.SubmitWait, _gpu.LastWaits.Acquire, _renderer.Totals.ImageBytes);

    /// <returns>What the window draw returns for the cursor, or -1 when drawing to a picture.</returns>
    public int World(in SceneFrame scene, WalkOverlay overlay, in ViewPoint view, string label, (int X, int Y)? cursor, bool pickInView = false)
    {
        var (width, height) = Size();
        var canvas = _renderer.Canvas;
        canvas.Begin(width, height);
        // The body object is only marked when a skin is set. It is the slot of the first steered
        // member, or -1 when no member steers.
        _renderer.BodyObject = Skin is null ? -1 : overlay.Members.FirstOrDefault(m => m.Steered)?.Slot ?? -1;
        if (Skin is not null)
            Skin.World(overlay, canvas, canvas.Scale,
                cursor is { } c ? (c.X / (float)canvas.Scale, c.Y / (float)canvas.Scale) : null);
        else
            OverlayPainter.Paint(overlay, canvas);
        if (label.Length > 0)
        {
            // The label sits flush right at 6 pixels per character with an 8-pixel margin. For
            // example, a 10-character label on a 640-wide canvas starts at 640 - 60 - 8 = 572. Its
            // backing box reaches 4 further left and is 14 high.
            int x = canvas.Width - label.Length * 6 - 8;
            canvas.Shade(x - 4, 0, label.Length * 6 + 12, 14, (12, 12, 20));
            canvas.Write(label, x, 4, (240, 200, 60));
        }
        // Runs after the overlay and label so its content lands on top.
        Over?.Invoke(canvas);
        if (_toWindow)
        {
            // Remembered so Presented can draw this same scene and view again at window size.
            _shownWorld = (scene, view);
            return _renderer.DrawToWindow(scene, true, view, cursor, pickInView ? view : null);
        }
        // Whether the renderer keeps this picture follows KeepPictures.
        Picture = (width, height, _renderer.DrawToPicture(scene, world: true, view, width, height, download: KeepPictures));
        return -1;
    }

    /// <summary>Draws the scene from its own camera to a picture of the given size.</summary>
    public byte[] ViewPicture(in SceneFrame scene, int width, int height)
    {
        _renderer.Canvas.Begin(width, height);
        // Always kept, whatever KeepPictures says, since the picture is returned to the caller.
        return _renderer.DrawToPicture(scene, world: true, ViewPoint.Of(scene.Camera), width, height, download: true);
    }

    /// <summary>Draws a screen frame through the skin when one is set, otherwise through the plain screen painter.</summary>
    public void Screen(in ScreenFrame screen, (int X, int Y)? cursor = null)
    {
        var (width, height) = Size();
        var canvas = _renderer.Canvas;
        canvas.Begin(width, height);
        // Unlike World, the steered member comes from Members, because a screen frame carries no
        // overlay.
        _renderer.BodyObject = Skin is null ? -1 : Members.FirstOrDefault(m => m.Steered)?.Slot ?? -1;
        if (Skin is not null)
            Skin.Screen(in screen, canvas, canvas.Scale,
                cursor is { } c ? (c.X / (float)canvas.Scale, c.Y / (float)canvas.Scale) : null, Members, Values);
        else
            ScreenPainter.Paint(in screen, canvas);
        Over?.Invoke(canvas);
        ShowCanvas(width, height);
    }

    /// <summary>
    /// The last frame as a picture: offscreen, the kept <see cref="Picture"/>; on a window, the last world frame drawn again at window size,
    /// or the current <see cref="Scene"/> without its world pass when the last frame was not a world frame.
    /// </summary>
    public (int Width, int Height, byte[] Pixels)? Presented()
    {
        if (!_toWindow)
            return Picture.Width > 0 ? Picture : null;
        var (width, height) = Size();
        // A window that reports no pixels yields no picture instead of a zero-size draw.
        if (width <= 0 || height <= 0)
            return null;
        if (_shownWorld is { } shown)
            return (width, height, _renderer.DrawToPicture(shown.Scene, world: true, shown.View, width, height, download: true));
        // The last frame was a screen or movie frame, so only the 2D pass over Scene is redrawn.
        return (width, height, _renderer.DrawToPicture(Scene, world: false, new ViewPoint(), width, height, download: true));
    }

    public void Movie(TextureImage picture)
    {
        var (width, height) = Size();
        _renderer.Canvas.Begin(width, height);
        // Without a skin, the movie is painted at full scaling.
        MoviePainter.Paint(_renderer.Canvas, _renderer.Canvas.Scale, picture, Skin?.Scaling ?? defaultScaling);
        Over?.Invoke(_renderer.Canvas);
        ShowCanvas(width, height);
    }

    /// <summary>
    /// Presents the canvas the frame just built over the current <see cref="Scene"/> without its world pass — to the window, or to the
    /// offscreen picture.
    /// </summary>
    private void ShowCanvas(int width, int height)
    {
        if (_toWindow)
        {
            // Cleared so Presented does not redraw a world frame that is no longer on screen.
            _shownWorld = null;
            _ = _renderer.DrawToWindow(Scene, false, new ViewPoint(), null, null);
            return;
        }
        Picture = (width, height, _renderer.DrawToPicture(Scene, world: false, new ViewPoint(), width, height, download: true));
    }

    /// <summary>The scaling a movie is painted with when no skin is set.</summary>
    private const Host.Common.Ui.UiScaling defaultScaling = Host.Common.Ui.UiScaling.Sharp;

    public SkinPainter? Skin { get; set; }

    /// <summary>Content drawn over the canvas before it is presented.</summary>
    public Action<ICanvas>? Over { get; set; }

    /// <summary>The scene drawn under the 2D frames.</summary>
    public SceneFrame Scene { get; set; }

    /// <summary>
    /// Where a point in window pixels lands on the picture: through the skin's placement when it has one, otherwise scaled from the window
    /// to 640x480.
    /// </summary>
    public (int X, int Y) ToScreen(int x, int y, (int Width, int Height) window)
    {
        int scale = _renderer.Canvas.Scale;
        if (Skin?.Placement is null)
            return (x * 640 / Math.Max(1, window.Width), y * 480 / Math.Max(1, window.Height));
        // The skin works in canvas units, so window pixels are divided by the canvas scale first.
        return Skin.ToScreen(_renderer.Canvas, x / (float)scale, y / (float)scale);
    }

    /// <summary>The window's pixel size, or the fixed picture size when drawing offscreen.</summary>
    private (int Width, int Height) Size() => _toWindow ? _renderer.WindowPixels() : _pictureSize;

    public void Dispose()
    {
        // The renderer is freed first; it was created on this device.
        _renderer.Dispose();
        // A device handed in by someone else is theirs to free.
        if (_ownsDevice)
            _gpu.Dispose();
    }

    /// <summary>
    /// The interface members forward to the public methods.
    /// </summary>
    int IWalkDrawing.World(in SceneFrame scene, WalkOverlay overlay, in ViewPoint view, string label, (int X, int Y)? cursor,
        bool pickInView) => World(scene, overlay, in view, label, cursor, pickInView);

    void IWalkDrawing.Screen(in ScreenFrame screen, (int X, int Y)? cursor) => Screen(in screen, cursor);

    byte[] IWalkDrawing.ViewPicture(in SceneFrame scene, int width, int height) => ViewPicture(in scene, width, height);
}
