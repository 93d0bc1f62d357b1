namespace QUAVIRA.Host.Common.Ui;

/// <summary>Where canvas-scale drawing lands on a screen-scale window: the whole frame centred to
/// fit the window, at a shared number of window pixels a canvas pixel. A touch goes back the same
/// way - from a window pixel to a canvas pixel. With anchors, certain regions of the canvas are
/// carved out and anchored with respect to edges of the viewport.</summary>
internal sealed class UiPlacement
{
    /// <summary>The width and height a stock canvas is, in canvas pixels.</summary>
    public const int ScreenWidth = 640, ScreenHeight = 480;
    private readonly IReadOnlyList<Region> _regions;
    private readonly (float X, float Y)[] _origins;
    private readonly (float X, float Y) _frame;
    // The part of the canvas the main view stands for, and where that part lands on the window.
    private readonly (int Left, int Top, int Right, int Bottom) _view;
    private readonly (float Left, float Top, float Right, float Bottom) _viewOnCanvas;
    private readonly float _scaleX;
    private readonly int _pixelsPerCanvas;
    private readonly UiScaling _scaling;

    /// <summary>The window pixels a canvas pixel spans.</summary>
    public float Scale { get; }
    /// <summary>The sampling the scaling wants.</summary>
    public Sampling Sampling { get; }
    /// <summary>The window columns in canvas pixels over and above the canvas's; none for
    /// four-by-three windows.</summary>
    public int Wide { get; }
    /// <summary>The window's columns in canvas pixels: the canvas's one extended by
    /// <see cref="Wide"/>.</summary>
    public int Columns => ScreenWidth + Wide;
    /// <summary>The canvas columns the window has to spare beyond the canvas at this scale, rounded
    /// down to an even count. Zero when anchored or without a pixel count per canvas pixel.</summary>
    public int Room =>
        !Anchored && _pixelsPerCanvas != 0
            ? Math.Max(0, (int)MathF.Floor(Width / Scale + 0.01f) - ScreenWidth) & ~1
            : 0;
    /// <summary>This placement with the window columns it frames changed; the same placement
    /// when nothing changes or there is no pixel count per canvas pixel.</summary>
    public UiPlacement Widened(int wide) =>
        wide == Wide || _pixelsPerCanvas == 0 ? this : new(Width, Height, _pixelsPerCanvas, _scaling, _regions, wide);
    /// <summary>The same placement with what it places drawn from part of its canvas,
    /// <paramref name="from"/>, into another part, <paramref name="into"/>.</summary>
    public UiPlacement Within((int Left, int Top, int Right, int Bottom) from, (int Left, int Top, int Right, int Bottom) into) =>
        new(this, from, into);
    /// <summary>A child takes the outer placement's window size and sampling, without regions.</summary>
    private UiPlacement(UiPlacement outer, (int Left, int Top, int Right, int Bottom) from,
        (int Left, int Top, int Right, int Bottom) into)
    {
        (Width, Height) = (outer.Width, outer.Height);
        Sampling = outer.Sampling;
        _regions = [];
        _origins = [];
        // The child scales by the ratio of bottom edges. For example, outer Scale 2, into.Bottom
        // 240 and from.Bottom 480 give a Scale of 1.
        Scale = outer.Scale * into.Bottom / from.Bottom;
        _scaleX = outer._scaleX * into.Right / from.Right;
        (float x, float y) = outer.ToCanvas(into.Left, into.Top);
        // This shifts the frame so that from's top-left corner lands where into's top-left corner
        // lands through the outer placement.
        _frame = (x - from.Left * _scaleX, y - from.Top * Scale);
        _view = (0, 0, ScreenWidth, ScreenHeight);
        _viewOnCanvas = (0, 0, Width, Height);
    }
    /// <summary>A placement fitting a canvas to a window of <paramref name="width"/> by
    /// <paramref name="height"/> window pixels, by <paramref name="scaling"/>, with
    /// <paramref name="regions"/> anchored to the window's edges.</summary>
    /// <param name="wide">The window columns beyond <see cref="ScreenWidth"/>; none for
    /// four-by-three windows.</param>
    public UiPlacement(int width, int height, int pixelsPerCanvas, UiScaling scaling,
        IReadOnlyList<Region> regions, int wide = 0)
    {
        (Width, Height) = (width, height);
        Wide = Math.Max(0, wide);
        _pixelsPerCanvas = pixelsPerCanvas;
        _scaling = scaling;
        // Only integer scaling divides by pixelsPerCanvas. A window of 1920 by 1080 at 2 pixels a
        // canvas pixel gives min(6, 4) = 4 steps, a Scale of 2. A zero here throws.
        Scale = scaling == UiScaling.Integer
            // A whole number of steps, at least one: a scale of zero would put nothing of the
            // canvas anywhere and no touch on any of it.
            ? Math.Max(1, Math.Min(width * pixelsPerCanvas / ScreenWidth,
                height * pixelsPerCanvas / ScreenHeight)) / (float)pixelsPerCanvas
            : MathF.Min(width / (float)ScreenWidth, height / (float)ScreenHeight);
        Sampling = SamplingOf(scaling);
        _scaleX = Scale;
        _regions = regions;
        // This centres all Columns, not just 640. At 1920 by 1080 and Scale 2.25 the frame sits at
        // (240, 0). A Wide large enough pushes X below zero.
        _frame = ((width - Columns * Scale) / 2f, (height - ScreenHeight * Scale) / 2f);
        // Origin reads _frame and Scale, so this line must come after both are set.
        _origins = [.. regions.Select(Origin)];
        _view = (0, 0, ScreenWidth, ScreenHeight);
        _viewOnCanvas = (0, 0, width, height);
        // Each Left, Right or Bottom region trims the main view. A later region of the same anchor
        // overrides an earlier one, and other anchors trim nothing.
        foreach ((Region region, (float x, float y)) in regions.Zip(_origins))
        {
            switch (region.Anchor)
            {
                case Anchor.Left:
                    _view.Left = region.X + region.Width;
                    _viewOnCanvas.Left = x + region.Width * Scale;
                    break;
                // This pins the region's canvas right edge to the window's right edge. At Width
                // 1920, Scale 2.25 and X 560, the region starts at 1920 - 80 * 2.25 = 1740.
                case Anchor.Right:
                    _view.Right = region.X;
                    _viewOnCanvas.Right = x;
                    break;
                case Anchor.Bottom:
                    _view.Bottom = region.Y;
                    _viewOnCanvas.Bottom = y;
                    break;
            }
        }
    }
    /// <summary>The window's width in window pixels.</summary>
    public int Width { get; }
    /// <summary>The window's height in window pixels.</summary>
    public int Height { get; }
    /// <summary>The window pixels between the top of the canvas and the top of the window, none
    /// when the canvas reaches past it.</summary>
    public float Border => Math.Max(0f, _frame.Y);

    /// <summary>The sampling a placement's scaling wants - by the scaling itself.</summary>
    public static Sampling SamplingOf(UiScaling scaling) => scaling switch
    {
        UiScaling.Integer => Sampling.Nearest,
        UiScaling.Smooth => Sampling.Smooth,
        UiScaling.Fsr => Sampling.Fsr,
        _ => Sampling.Sharp,
    };

    /// <summary>Whether the layout anchors any of the canvas - whether the canvas is split between
    /// its main view and side panels.</summary>
    public bool Anchored => _regions.Count > 0;

    /// <summary>Where a canvas-scale point lands on the window: inside an anchored region, the
    /// region's own scaled position; otherwise the frame's.</summary>
    public (float X, float Y) ToCanvas(float x, float y)
    {
        // Bounds are half-open, and the first region holding the point wins where regions overlap.
        for (int i = 0; i < _regions.Count; i++)
        {
            Region region = _regions[i];
            if (x < region.X || x >= region.X + region.Width || y < region.Y || y >= region.Y + region.Height)
                continue;
            return (_origins[i].X + (x - region.X) * Scale, _origins[i].Y + (y - region.Y) * Scale);
        }
        // _scaleX differs from Scale only in a child placement.
        return (_frame.X + x * _scaleX, _frame.Y + y * Scale);
    }

    /// <summary>Where a canvas-scale rectangle lands on the window: its corner like
    /// <see cref="ToCanvas(float,float)"/>'s and its far edges measured from that corner.</summary>
    public (float Left, float Top, float Right, float Bottom) ToCanvas(float left, float top, float right, float bottom)
    {
        (float x, float y) = ToCanvas(left, top);
        // The far edges use _scaleX even when the corner fell inside a region, which is scaled by
        // Scale.
        return (x, y, x + (right - left) * _scaleX, y + (bottom - top) * Scale);
    }

    /// <summary>Where a touch at a window position lands on the canvas: inside an anchored
    /// region, that region's part; elsewhere within an anchored layout, the main view stretched
    /// back over its part of the canvas; otherwise the window pixel's own canvas pixel.</summary>
    public (int X, int Y) ToScreen(float x, float y)
    {
        for (int i = 0; i < _regions.Count; i++)
        {
            Region region = _regions[i];
            (float left, float top) = _origins[i];
            // The test is against each region's window rectangle, so a touch anywhere in a pinned
            // panel maps into that panel.
            if (x < left || x >= left + region.Width * Scale || y < top || y >= top + region.Height * Scale) continue;
            return Clamped(region.X + (x - left) / Scale, region.Y + (y - top) / Scale);
        }
        if (Anchored)
        {
            // Maps where the main view lands back onto the part of the canvas it stands for,
            // with at least one window pixel across either way.
            (int left, int top, int right, int bottom) = _view;
            (float x0, float y0, float x1, float y1) = _viewOnCanvas;
            // Max(1f, ...) keeps a main view that is zero or negative pixels wide on the window
            // from dividing by zero.
            float canvasX = left + (x - x0) * (right - left) / Math.Max(1f, x1 - x0);
            float canvasY = top + (y - y0) * (bottom - top) / Math.Max(1f, y1 - y0);
            // The clamp keeps a touch in the gutter on the main view's side. A right edge of 640
            // is then floored into column 639 by Clamped.
            return Clamped(Math.Clamp(canvasX, left, right), Math.Clamp(canvasY, top, bottom));
        }
        // Without anchors, a touch may reach the widened columns, up to Columns - 1.
        return Clamped((x - _frame.X) / Scale, (y - _frame.Y) / Scale, Columns);
    }

    /// <summary>What was done, for the log.</summary>
    public string Describe() => Anchored
        ? $"anchored at {Scale:0.###} canvas pixels a screen pixel: "
            + string.Join(", ", _regions.Zip(_origins)
                .Select(p => $"{p.First.Anchor} ({p.First.X},{p.First.Y} {p.First.Width}x{p.First.Height})"
                    + $" at {p.Second.X:0},{p.Second.Y:0}"))
        : $"centred at {Scale:0.###} canvas pixels a screen pixel, at {_frame.X:0},{_frame.Y:0}";

    /// <summary>
    /// The value is floored before clamping, so -0.5 goes to -1 and then to 0, rather than being
    /// truncated towards zero.
    /// </summary>
    private static (int, int) Clamped(float x, float y, int columns = ScreenWidth) =>
        ((int)Math.Clamp(MathF.Floor(x), 0f, columns - 1),
            (int)Math.Clamp(MathF.Floor(y), 0f, ScreenHeight - 1));

    private (float X, float Y) Origin(Region r) => r.Anchor switch
    {
        Anchor.Left => (0f, _frame.Y + r.Y * Scale),
        Anchor.Right => (Width - (ScreenWidth - r.X) * Scale, _frame.Y + r.Y * Scale),
        Anchor.Bottom => (_frame.X + r.X * Scale, Height - (ScreenHeight - r.Y) * Scale),
        _ => (_frame.X + r.X * Scale, _frame.Y + r.Y * Scale),
    };
}
