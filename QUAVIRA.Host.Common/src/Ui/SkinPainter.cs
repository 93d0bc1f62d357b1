/*
 * Paints game screens and the walk overlay onto an ICanvas from the skin's pictures, rules and
 * values, all in 640×480 screen coordinates that a cached UiPlacement maps onto the canvas. World
 * paints the walk overlay, Screen paints a menu or game screen (background, blurred bands, wipe,
 * book underlay, elements, tooltip, fade, pointer), and MenuOver paints a menu over a paused
 * window's picture. Most painting runs through Paint, Back, Elements and One, which share mutable
 * state: _set, _frame and _world pick rules and pictures, and _clip narrows drawing to one
 * rectangle while an underlay, the town view or a wipe is painted. Screens painted earlier are
 * remembered (_under, _town, _lastWorld, _book) so that later frames can draw them again
 * underneath. Each element's outcome is noted into Report and into the list ElementAt reads.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using QUAVIRA.HostApi;
using QUAVIRA.Launcher;
using QUAVIRA.Recording;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>Paints walk and menu overlays from the skin.</summary>
internal sealed class SkinPainter
{
    /// <summary>
    /// Blurred averages square blocks so the result has at most about this many columns; art 440
    /// wide gets blocks of 10 and 44 columns.
    /// </summary>
    private const int BlurColumns = 48;
    /// <summary>
    /// Enlarged scales the averaged image up by this factor in each axis before it is cached.
    /// </summary>
    private const int BlurEnlarge = 8;
    /// <summary>
    /// Width in canvas pixels of the dark strips BlurredView draws on each side of a wide view's
    /// middle.
    /// </summary>
    private const int EdgeWidth = 2;
    /// <summary>
    /// The canvas size, density, screen name, scaling and wide columns the cached Placement was
    /// built for; Place rebuilds the placement whenever any of them changes.
    /// </summary>
    private (int Width, int Height, int PixelsPerCanvas, string Screen, UiScaling Scaling, int Wide) _placedFor;
    /// <summary>
    /// Tint passed to canvas.Image for blurred art in Cover, where other draws pass White.
    /// </summary>
    private static readonly (byte r, byte g, byte b) BandTint = (96, 96, 96);
    /// <summary>
    /// Colour of the two-pixel strips Bands draws around the screen and BlurredView draws beside a
    /// wide view's middle.
    /// </summary>
    private static readonly (byte r, byte g, byte b) Edge = (16, 14, 12);
    /// <summary>
    /// Rectangles, in screen coordinates, of the screen under the options book that BookUnder
    /// repaints: the left column from row 200 down, and a strip 100..540 by 374..445. Each becomes
    /// _clip in turn.
    /// </summary>
    private static IReadOnlyList<(int Left, int Top, int Right, int Bottom)> BookUnderParts { get; } =
    [
        (0, 200, 100, 480),
        (100, 374, 540, 445)
    ];
    /// <summary>
    /// Blurred images per texture, keyed by the source rectangle; the weak table lets a texture's
    /// entries go together with the texture.
    /// </summary>
    private readonly ConditionalWeakTable<TextureImage, Dictionary<(int X, int Y, int Width, int Height), TextureImage>> _blurred = new();
    /// <summary>
    /// The screen drawn under the options book, chosen by BookOver; null on any other screen.
    /// </summary>
    private Shown? _book;
    private SkinPictures _pictures;
    private readonly SkinWriter _writer;
    /// <summary>
    /// Created on first use by Hover, so TooltipShown stays null until a tooltip or target has been
    /// painted.
    /// </summary>
    private SkinHover? _hover;

    /// <summary>
    /// Panel value that names the pointer shape Screen asks for.
    /// </summary>
    public const string PointerValue = "pointer";
    /// <summary>
    /// Panel value whose first picture is the held item drawn at the pointer; also the key of that
    /// item's picture name in the skin's pointers.
    /// </summary>
    public const string HeldValue = "pointer.item";

    /// <summary>
    /// Member labels and icons with this value are drawn in MemberPanel's second pass, after the
    /// portrait's images.
    /// </summary>
    private const string DamageValue = "damage";

    /// <summary>
    /// Tint for ordinary picture draws.
    /// </summary>
    private static readonly (byte r, byte g, byte b) White = (255, 255, 255);
    /// <summary>
    /// Colours for elements that have no skin rule, drawn by Plain.
    /// </summary>
    private static readonly (byte r, byte g, byte b) PlainFill = (90, 80, 60);
    private static readonly (byte r, byte g, byte b) PlainPressed = (190, 160, 70);
    private static readonly (byte r, byte g, byte b) PlainEdge = (200, 190, 150);
    private static readonly (byte r, byte g, byte b) PlainInk = (240, 232, 200);

    /// <summary>
    /// Size of the screen coordinate space that elements, rules and clips use.
    /// </summary>
    private const int ScreenWidth = 640;
    private const int ScreenHeight = 480;
    /// <summary>
    /// Rows in a meter picture; Bar maps a value onto 0..56 filled rows.
    /// </summary>
    private const int BarRows = 56;
    /// <summary>
    /// Drives the pointer's animation frames, and the fades and wipes unless EffectsClockMs is
    /// given.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Picture set and frame of the screen being painted; Back sets them, and One, Wrapped and
    /// Rewrapped read them to find rules and pictures.
    /// </summary>
    private int _set;
    private int _frame;
    /// <summary>
    /// True while the walk overlay or the World screen is painted; rule lookups then pass set -1,
    /// and BookOver reads it to pick the book's underlay.
    /// </summary>
    private bool _world;
    /// <summary>
    /// Set by MenuOver for the span of its Paint: frame backdrops and the body box are skipped so
    /// the paused window's picture shows through.
    /// </summary>
    private bool _covering;
    /// <summary>
    /// The last screen Screen painted; World clears it, so a wipe or book after the walk does not
    /// reuse an older screen.
    /// </summary>
    private Shown? _under;
    /// <summary>
    /// The last TownHub painted, drawn again inside views when sheet.townView is set.
    /// </summary>
    private Shown? _town;
    /// <summary>
    /// The walk overlay's last frame as a Shown, used as the book's underlay when the world was the
    /// last thing painted.
    /// </summary>
    private Shown? _lastWorld;
    private const int WorldColumnLeft = 0;
    private const int WorldColumnRight = 100;
    private const int WorldBallsTop = 200;
    /// The screen a model is being painted into for <see cref="Report"/>: set while the skin paints a screen's elements.
    private string _reportScreen = "";
    /// <summary>The file the last drawn picture came from; empty when the element drew none.</summary>
    private string _files = "";
    /// <summary>
    /// Placeholder in icon, fill and label values that is replaced by the element's key.
    /// </summary>
    private const string KeyName = "{key}";

    /// <summary>
    /// Number of rectangles a wipe grows through, one per step.
    /// </summary>
    private const int WipeSteps = 48;
    private const int WipeFirstSize = 18;
    /// <summary>
    /// The area a wipe stays inside: columns 100..540 and rows 0..374, the same rectangle as the
    /// town view.
    /// </summary>
    private const int WipeLeft = 100;
    private const int WipeTop = 0;
    private const int WipeRight = 540;
    private const int WipeBottom = 374;
    /// <summary>
    /// Each wipe step moves an edge by a 48th of its distance to the area's border, so the edges
    /// arrive together on the last step.
    /// </summary>
    private const float WipeShare = 1f / 48;
    /// <summary>
    /// Milliseconds per wipe step; 48 steps make a wipe of about 96 ms.
    /// </summary>
    private const float WipeStepMs = 2f;
    /// <summary>
    /// Time from EffectsNow at which the running wipe began.
    /// </summary>
    private double _wipeStart;
    /// <summary>
    /// The hub the wipe leaves; non-null only while a wipe runs.
    /// </summary>
    private Shown? _wipeFrom;
    /// The squares the wipe is clipped to: one per step.
    private (int Left, int Top, int Right, int Bottom)[] _wipeRects = [];
    /// <summary>
    /// Fades count passes of a 60th of a second: 32 passes to black (about 0.53 s) and 8 passes
    /// back in (about 0.13 s).
    /// </summary>
    private const int FadeOutSteps = 32;
    private const int FadeInSteps = 8;
    private const double FadePassMs = 1000.0 / 60;
    /// <summary>
    /// Current pass of each fade; -1 means that fade is not running.
    /// </summary>
    private int _fadeOutStep = -1;
    private int _fadeInStep = -1;
    /// <summary>
    /// Start of the running fade; NaN until FadePasses first reads the clock for it.
    /// </summary>
    private double _fadeFrom = double.NaN;
    /// <summary>
    /// Elements noted in the current frame for ElementAt; BeginSeen makes it null unless
    /// KeepsElements is set.
    /// </summary>
    private List<DrawnElement>? _seen;
    /// <summary>
    /// Rectangle in screen coordinates that painting is confined to. While set, only elements
    /// wholly inside are drawn, backdrops are cut to it, models take ".small" names, Note records
    /// nothing, and Paint stops after the elements.
    /// </summary>
    private (int Left, int Top, int Right, int Bottom)? _clip;

    /// <summary>
    /// The town view's rectangle in screen coordinates: 440×374 starting at column 100.
    /// </summary>
    private const int TownViewLeft = 100;
    private const int TownViewTop = 0;
    private const int TownViewWidth = 440;
    private const int TownViewHeight = 374;

    /// <summary>
    /// Whether the canvas margins outside the screen show a blur of the screen's art.
    /// </summary>
    public bool BlurredBands { get; set; }
    /// <summary>Covers the margins around the screen with a blur of its largest art.</summary>
    private void Bands(ICanvas canvas, UiPlacement place, Shown shown, (byte r, byte g, byte b) background)
    {
        // The screen's rectangle on the canvas: all of the placement's columns, which can be more
        // than 640, by 480 rows.
        var margin = place.ToCanvas(0, 0, place.Columns, ScreenHeight);
        int left = (int)Math.Floor(margin.Left);
        int top = (int)Math.Floor(margin.Top);
        int right = (int)Math.Ceiling(margin.Right);
        int bottom = (int)Math.Ceiling(margin.Bottom);
        // Nothing is drawn when bands are off, when the placement is anchored, when the screen
        // already reaches every canvas edge, or when the screen has no picture with a size.
        if (!BlurredBands || place.Anchored || left < 1 && top < 1 && right >= canvas.Width && bottom >= canvas.Height || Largest(shown) is not { } part)
            return;
        var small = Blurred(part);
        var whole = (0, 0, canvas.Width, canvas.Height);
        // Left and right bands run the full height, and the top and bottom bands lie between them.
        // Each band is cut from the same image fitted to the whole canvas, so the bands join up as
        // one picture.
        foreach (var rect in new (int Left, int Top, int Right, int Bottom)[] { (0, 0, left, canvas.Height), (right, 0, canvas.Width, canvas.Height), (left, 0, right, top), (left, bottom, right, canvas.Height) })
            Cover(canvas, small, whole, rect);
        // Cover rounds its source outward, so blurred pixels can spill into the screen's area;
        // this refill returns that area to the background.
        canvas.Fill(Math.Max(0, left), Math.Max(0, top), Math.Min(canvas.Width, right) - 1, Math.Min(canvas.Height, bottom) - 1, background);
        // The side strips are drawn only when at least two pixels of margin lie to the left; the
        // right strip goes just past the screen's right edge.
        if (left >= 2)
        {
            canvas.Fill(left - 2, Math.Max(0, top), left - 1, Math.Min(canvas.Height, bottom) - 1, Edge);
            canvas.Fill(right, Math.Max(0, top), right + 2 - 1, Math.Min(canvas.Height, bottom) - 1, Edge);
        }

        // Top and bottom strips, under the same two-pixel condition on the top margin.
        if (top >= 2)
        {
            canvas.Fill(Math.Max(0, left), top - 2, Math.Min(canvas.Width, right) - 1, top - 1, Edge);
            canvas.Fill(Math.Max(0, left), bottom, Math.Min(canvas.Width, right) - 1, bottom + 2 - 1, Edge);
        }
    }


    /// <summary>Paints the part of an image, scaled to cover <paramref name="over"/>, that falls in <paramref name="rect"/>.
    /// <paramref name="inside"/> rounds the source rectangle inward.</summary>
    private static void Cover(ICanvas canvas, TextureImage small, (int X, int Y, int Width, int Height) over, (int Left, int Top, int Right, int Bottom) rect, bool inside = false)
    {
        // The third and fourth fields of over are read as right and bottom edges. Bands passes (0,
        // 0, width, height), where the two readings agree, and BlurredView passes a
        // left/top/right/bottom box.
        int width = over.Width - over.X;
        int height = over.Height - over.Y;
        // The larger ratio makes the image cover the area with no gaps, centred and cropped on the
        // other axis. A 64×48 image over 1920×1080 gets scale 30, becomes 1920×1440 and starts at
        // top -180.
        float scale = Math.Max((float)width / small.Width, (float)height / small.Height);
        float left = over.X + (width - small.Width * scale) / 2;
        float top = over.Y + (height - small.Height * scale) / 2;
        // An empty or inverted rectangle draws nothing.
        if (rect.Right <= rect.Left || rect.Bottom <= rect.Top)
            return;
        // The rectangle's edges are mapped back into image pixels and rounded outward, so whole
        // source pixels cover the rectangle.
        int sourceLeft = (int)Math.Floor((rect.Left - left) / scale);
        int sourceTop = (int)Math.Floor((rect.Top - top) / scale);
        int sourceRight = (int)Math.Ceiling((rect.Right - left) / scale);
        int sourceBottom = (int)Math.Ceiling((rect.Bottom - top) / scale);
        // Rounding inward instead keeps the drawn pixels within the rectangle, which BlurredView
        // needs so the blur stays inside its box.
        if (inside)
        {
            sourceLeft = (int)Math.Ceiling((rect.Left - left) / scale);
            sourceTop = (int)Math.Ceiling((rect.Top - top) / scale);
            sourceRight = (int)Math.Floor((rect.Right - left) / scale);
            sourceBottom = (int)Math.Floor((rect.Bottom - top) / scale);
        }
        // The source rectangle is clamped into the image and kept at least one pixel wide and
        // tall.
        int sourceX = Math.Clamp(sourceLeft, 0, small.Width - 1);
        int sourceY = Math.Clamp(sourceTop, 0, small.Height - 1);
        int sourceRightEdge = Math.Clamp(sourceRight, sourceLeft + 1, small.Width);
        sourceBottom = Math.Clamp(sourceBottom, sourceTop + 1, small.Height);
        sourceRight = sourceRightEdge;
        sourceTop = sourceY;
        sourceLeft = sourceX;
        // The destination is the clamped source mapped forward again, so each source pixel lands
        // on its exact share of the fitted image.
        canvas.Image(small, sourceLeft, sourceTop, sourceRight - sourceLeft, sourceBottom - sourceTop, left + sourceLeft * scale, top + sourceTop * scale, left + sourceRight * scale, top + sourceBottom * scale, BandTint, Sampling.Smooth);
    }

    /// <summary>The largest picture the shown screen draws: its backdrop, its set, and the pictures its views name.</summary>
    private SkinImage? Largest(Shown shown)
    {
        // _set and _frame are set to the shown screen's values for the lookups and restored
        // afterwards, leaving the caller's state as it was.
        var skin = Pictures.Skin.Screen(shown.Name);
        int save = _set, saveF = _frame;
        _set = shown.Set;
        _frame = shown.Picture;
        // The screen's backdrop and set pictures, each loaded at set 0 and frame 0.
        var images = skin.Backdrop.Concat(Set(skin, shown)).Select(p => Pictures.Picture(p.Picture, 0, 0)).ToList();
        // Views add the picture their rule names for the up state, loaded with set + 1 as One
        // loads view pictures.
        foreach (var e in shown.Elements.Where(e => e.Kind == "View"))
            if (ScreenSkins.Rule(skin, e.Command, e.Argument, e.Kind, shown.Set, e.Variant) is { Up.Length: > 0 } rule)
                images.Add(Pictures.Picture(rule.Up, shown.Set + 1, shown.Picture));
        (_set, _frame) = (save, saveF);
        // Pictures that failed to load or have no size are dropped; the one with the largest area
        // wins, and the result is null when none is left.
        return images.OfType<SkinImage>()
            .Where(i => i.Width > 0 && i.Height > 0)
            .MaxBy(i => i.Width * i.Height);
    }

    /// <summary>A blur of the art, averaged down to at most <see cref="BlurColumns"/> columns and enlarged again.</summary>
    private TextureImage Blurred(SkinImage part)
    {
        // Blurs are cached per texture and source rectangle, so pieces cut from one atlas get
        // separate entries.
        var key = (part.X, part.Y, part.Width, part.Height);
        var cache = _blurred.GetOrCreateValue(part.Image);
        if (cache.TryGetValue(key, out var found))
            return found;
        // Block side, rounded up so the columns fit within BlurColumns: art 440×300 gets blocks of
        // 10, giving 44×30.
        int size = Math.Max(1, (part.Width + BlurColumns - 1) / BlurColumns);
        // Integer division drops a partial last block; each axis keeps at least one pixel.
        int width = Math.Max(1, part.Width / size);
        int height = Math.Max(1, part.Height / size);
        var rgba = new byte[width * height * 4];
        var source = part.Image;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int red = 0, green = 0, blue = 0, count = 0;
                for (int dy = 0; dy < size; dy++)
                    for (int dx = 0; dx < size; dx++)
                    {
                        // Byte offset of the block's pixel inside the whole texture, since the art
                        // is a rectangle cut from a larger image.
                        var p = ((part.Y + y * size + dy) * source.Width + part.X + x * size + dx) * 4;
                        // Reads past the buffer and fully transparent pixels are skipped, so clear
                        // areas do not pull the average toward black.
                        if (p + 3 >= source.Rgba.Length || source.Rgba[p + 3] <= 0)
                            continue;
                        red += source.Rgba[p];
                        green += source.Rgba[p + 1];
                        blue += source.Rgba[p + 2];
                        count++;
                    }
                var i = (y * width + x) * 4;
                // A block with no opaque pixel keeps zero sums and comes out opaque black.
                count = Math.Max(1, count);
                (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = ((byte)(red / count), (byte)(green / count), (byte)(blue / count), 255);
            }
        // The small image is enlarged before it is cached, so callers get the final size.
        var image = Enlarged(width, height, rgba);
        cache[key] = image;
        return image;
    }

    /// <summary>Enlarges an image <see cref="BlurEnlarge"/> times in each axis with bilinear filtering.</summary>
    private static TextureImage Enlarged(int width, int height, byte[] rgba)
    {
        // Output is exactly BlurEnlarge times the input in each axis.
        int bigWidth = width * BlurEnlarge, bigHeight = height * BlurEnlarge;
        var result = new byte[bigWidth * bigHeight * 4];
        for (int y = 0; y < bigHeight; y++)
        {
            // The output row's centre is mapped back into source rows and clamped at the edges.
            // Row 0 maps to -0.44 and clamps to 0; row 12 maps to 1.06, giving top row 1 and
            // weight 0.06.
            float center = Math.Clamp((y + 0.5f) / BlurEnlarge - 0.5f, 0, height - 1);
            int top = (int)center;
            float fy = center - (int)center;
            // At the last source row the bottom neighbour is the same row, so the edge repeats.
            int bottom = Math.Min(top + 1, height - 1);
            for (int x = 0; x < bigWidth; x++)
            {
                float middle = Math.Clamp((x + 0.5f) / BlurEnlarge - 0.5f, 0, width - 1);
                int left = (int)middle;
                float fx = middle - (int)middle;
                int right = Math.Min(left + 1, width - 1);
                for (int channel = 0; channel < 3; channel++)
                {
                    // Reads one channel of the source pixel at column j, row i.
                    float A(int j, int i) => rgba[(i * width + j) * 4 + channel];
                    // Interpolates along the top and bottom rows by fx, then between those two
                    // results by fy.
                    float a = A(left, top) + (A(right, top) - A(left, top)) * fx, b = A(left, bottom) + (A(right, bottom) - A(left, bottom)) * fx;
                    result[(y * bigWidth + x) * 4 + channel] = (byte)(a + (b - a) * fy);
                }
                // Alpha is set fully opaque for every output pixel.
                result[(y * bigWidth + x) * 4 + 3] = 255;
            }
        }
        return new TextureImage(bigWidth, bigHeight, result);
    }

    private void BookOver(ScreenKind kind)
    {
        // On the options screen the existing choice is kept; otherwise the book covers the town
        // hub if it was the last screen, or the last walk frame when the world was painted last.
        // Any other screen clears the choice.
        _book = kind == ScreenKind.Options
            ? _book ?? (!_world ? (_under is { Name: "TownHub" } ? _under : null) : _lastWorld)
            : null;
    }

    private void BookUnder(ICanvas canvas, UiPlacement place, ScreenKind kind)
    {
        // Only the options screen has a book to paint under.
        if (kind != ScreenKind.Options || _book is not { } book)
            return;
        foreach (var part in BookUnderParts)
        {
            // Each part is painted as its own clipped pass with no pointer, so Paint draws the
            // back and the elements inside the part and then returns.
            _clip = part;
            Paint(canvas, place, book, (-1, -1));
        }

        // The clip must be cleared before the options screen itself is painted, or it would be cut
        // to the last part.
        _clip = null;
    }

    public SkinPainter(SkinPictures pictures)
    {
        // Defaults: sharp scaling, and tooltips after a 500 ms rest, with help cursors on.
        _pictures = pictures;
        _writer = new SkinWriter(_pictures);
        Scaling = UiScaling.Sharp;
        Tooltips = true;
        TooltipDelayMs = 500;
        HelpCursors = true;
    }

    private SkinHover Hover => _hover ??= new SkinHover(_pictures, _writer);
    /// <summary>
    /// Null until the first hover exists.
    /// </summary>
    internal (string Name, (int Left, int Top, int Right, int Bottom) Box)? TooltipShown => _hover?.TooltipShown;
    public SkinPictures Pictures => _pictures;
    public UiScaling Scaling { get; set; }
    public TextMode TextMode { get => _writer.Mode; set => _writer.Mode = value; }
    public List<WrittenLine> Written { get => _writer.Written; set => _writer.Written = value; }
    /// <summary>Whether the regions' tooltips show while the pointer rests in one.</summary>
    public bool Tooltips { get; set; }
    /// <summary>The rest counted before a tooltip appears; zero shows it at once.</summary>
    public int TooltipDelayMs { get; set; }
    /// <summary>Whether the pointer takes the shape the overlay names.</summary>
    public bool HelpCursors { get; set; }
    /// <summary>
    /// Set by Place; null until a screen or the walk has been painted.
    /// </summary>
    public UiPlacement? Placement { get; private set; }
    /// <summary>
    /// True when the skin has a default pointer picture, which means the painter draws the pointer
    /// itself.
    /// </summary>
    public bool DrawsPointer => _pictures.Pointer("") is not null;

    public void World(WalkOverlay overlay, ICanvas canvas, int pixelsPerCanvas, (float X, float Y)? pointer)
    {
        // Starts the frame's list of noted elements when KeepsElements is set.
        BeginSeen();
        // Rules looked up for the walk use set -1, and a later options screen takes the walk as
        // its book underlay.
        _world = true;
        _writer.Speakers(overlay.Values);
        var skin = _pictures.Skin.Screen("World");
        var place = Place(canvas, pixelsPerCanvas, "World", skin);
        // Strips above and below the screen are filled with the skin's background, using the
        // border rounded up to whole pixels.
        if (place.Border >= 1)
        {
            int border = (int)MathF.Ceiling(place.Border);
            var background = Colours.Of(skin.Background);
            canvas.Fill(0, 0, canvas.Width - 1, border - 1, background);
            canvas.Fill(0, canvas.Height - border, canvas.Width - 1, canvas.Height - 1, background);
        }
        // The world backdrop followed by the backdrops of the open dialog window, looked up by the
        // window number as an invariant string.
        Backdrop(canvas, place, [.. skin.Backdrop, .. (skin.DialogBackdrops.GetValueOrDefault(overlay.DialogWindow.ToString(CultureInfo.InvariantCulture)) ?? new List<Placed>())]);
        LeftBox(canvas, place, skin, overlay.Members, overlay.Values);
        // Without a pointer (-1, -1) is used, which lies left of and above every element, so
        // nothing is drawn as hovered.
        var at = pointer is { } point ? place.ToScreen(point.X, point.Y) : (-1, -1);
        var elements = overlay.Interface
            .Select(e => new SkinElement(e.Command, e.Argument, e.Kind, e.Left, e.Top, e.Right, e.Bottom, e.Text, e.Pressed, e.Selected) { Variant = e.Variant })
            .ToList();
        // The screen name is set only while the elements are painted, so Note records these and
        // nothing painted around them.
        _reportScreen = "World";
        Elements(canvas, place, skin, elements, overlay.Members, at, overlay.Values);
        _reportScreen = "";
        // Remembered for a later options book; _under is cleared because the walk, not a screen,
        // was painted last.
        _lastWorld = new Shown("World", -1, 0, elements, overlay.Members, overlay.Values);
        _under = null;
        SteeredMember(canvas, place, skin, overlay.Members);
        Images(canvas, place, skin.Images, overlay.Values, 0, 0, "");
        Values(canvas, place, skin.Labels, skin.Icons, overlay.Values, 0, 0, skin.Fills);
        // The dialog window's own skin when the skin has one for its number, else the default
        // dialog.
        if ((skin.DialogWindows.GetValueOrDefault(overlay.DialogWindow.ToString(CultureInfo.InvariantCulture)) ?? skin.Dialog) is { } dialog)
            _writer.DialogLines(canvas, place, dialog, overlay.Lines, overlay.LineParts, overlay.Messages);
        // The target and the tooltip follow all other layers, and the pointer is painted after
        // both.
        Hover.Target(canvas, place, skin, overlay.Values, at);
        Hover.Tooltip(canvas, place, "World", _set, elements, at, overlay.Values, Tooltips, TooltipDelayMs);
        Pointer(canvas, place, pointer, overlay.Pointer, overlay.Values);
    }

    /// <summary>A screen of the game painted from the skin over the whole canvas: its background, the bands
    /// beside it, the wipe from the town hub or the screen under the options book, the screen itself, its
    /// tooltip, the fades, and the pointer last.</summary>
    public void Screen(in ScreenFrame screen, ICanvas canvas, int pixelsPerCanvas, (float X, float Y)? pointer,
        IReadOnlyList<MemberPanel> members, PanelValues values)
    {
        // BeginSeen must run before any element is noted in this frame.
        BeginSeen();
        // The book's underlay is picked while the world flag still tells whether the world was last.
        BookOver(screen.Kind);
        // From here on rules are looked up with the screen's own set.
        _world = false;
        _writer.Speakers(values);
        var shown = ShownOf(in screen, members, values);
        var skin = _pictures.Skin.Screen(shown.Name);
        // Wide columns reach the placement, so a widened hub gets its own cached placement.
        var place = Place(canvas, pixelsPerCanvas, shown.Name, skin, shown.Wide);
        var at = pointer is { } point ? place.ToScreen(point.X, point.Y) : (-1, -1);
        var background = Colours.Of(skin.Background);
        // The whole canvas is cleared first, so bands and margins start from the background.
        canvas.Clear(background);
        Bands(canvas, place, shown, background);
        // While a wipe runs it paints the hub and the new screen's back alone.
        if (!Wipe(canvas, place, screen.Kind, shown, at))
        {
            // The book's underlay is painted before the screen, which then draws over it.
            BookUnder(canvas, place, screen.Kind);
            _reportScreen = shown.Name;
            Paint(canvas, place, shown, at);
            _reportScreen = "";
            Hover.Tooltip(canvas, place, shown.Name, _set, shown.Elements, at, values, Tooltips, TooltipDelayMs);
        }
        // The hub is kept for the wipe and the book over it, and for the views that show the town.
        _under = shown;
        // Only hubs are kept for the town view.
        if (shown.Name == "TownHub")
            _town = shown;
        // The fade darkens everything painted so far in this frame.
        Fade(canvas);
        // The pointer is painted last, over the tooltip and the fade.
        Pointer(canvas, place, pointer, values.Text(PointerValue), values);
    }

    /// <summary>A menu's screen over the picture of the window it paused: no background and none of its
    /// frames' backdrops or body, the pointer at the window's pixel.</summary>
    public void MenuOver(in ScreenFrame screen, ICanvas canvas, (int X, int Y) cursor)
    {
        // A paused menu has no members or values of its own.
        var shown = ShownOf(in screen, [], PanelValues.Empty);
        var skin = _pictures.Skin.Screen(shown.Name);
        // Reuses the density from the last Place call, since this call is not given one.
        var place = Place(canvas, _pixelsPerCanvas, shown.Name, skin, shown.Wide);
        (float X, float Y) pointer = (cursor.X / canvas.Density, cursor.Y / canvas.Density);
        // While covering, Paint leaves out frame backdrops and the body box.
        _covering = true;
        Paint(canvas, place, shown, place.ToScreen(pointer.X, pointer.Y));
        _covering = false;
        // An empty shape name draws the default pointer.
        Pointer(canvas, place, pointer, "", shown.Values);
    }

    /// <summary>A frame's screen as the skin paints it: named by its kind, its elements by their commands' names.</summary>
    private static Shown ShownOf(in ScreenFrame screen, IReadOnlyList<MemberPanel> members, PanelValues values)
    {
        // Command numbers become names per screen kind, pressed becomes a bool, and no element
        // starts selected.
        var elements = new List<SkinElement>(screen.ElementCount);
        foreach (ref readonly var e in screen.ElementSpan)
            elements.Add(new SkinElement(ScreenCommandNames.Of(screen.Kind, e.Command), e.Argument, e.Kind.ToString(),
                e.Left, e.Top, e.Right, e.Bottom, screen.TextOf(in e).ToString(), e.Pressed != 0, false) { Variant = e.Variant });
        // The screen's name is its kind's name; the skin is looked up by that name.
        return new Shown(screen.Kind.ToString(), screen.PictureSet, screen.Picture, elements, members, values, screen.WideColumns);
    }

    /// <summary>The steered member's body in the skin's body box, as a model when the values carry one.</summary>
    private static void LeftBox(ICanvas canvas, UiPlacement place, ScreenSkin skin, IReadOnlyList<MemberPanel> members, PanelValues values)
    {
        // Needs the skin's body box and at least one steered member.
        if (skin.Body is not { } body || !members.Any(m => m.Steered))
            return;
        var (left, top, right, bottom) = place.ToCanvas(body.X, body.Y, body.X + body.Width, body.Y + body.Height);
        // A "body" model in the values is drawn as that model; otherwise the canvas draws its own
        // body.
        if (!values.Models.TryGetValue("body", out var model))
        {
            canvas.Body(left, top, right, bottom);
            return;
        }
        canvas.Model("body", model, left, top, right, bottom);
    }

    private void Paint(ICanvas canvas, UiPlacement place, Shown shown, (int X, int Y) at)
    {
        // A widened screen's placement is used for all of its layers.
        place = place.Widened(shown.Wide);
        var skin = _pictures.Skin.Screen(shown.Name);
        var values = shown.Values;
        // Skin icons drawn with no labels at the screen origin; called now or after the views,
        // depending on HasView.
        void ScreenIcons() => Values(canvas, place, [], skin.Icons, values, 0, 0);

        // Back sets _set, _frame and _world from this screen and draws its backdrop and first set
        // picture.
        Back(canvas, place, shown);
        // The set's first picture was drawn by Back, so only the rest follow here.
        Backdrop(canvas, place, Set(skin, shown).Skip(1));
        // A clipped pass (book underlay or town view) draws only the elements after the back.
        if (_clip.HasValue)
        {
            Elements(canvas, place, skin, shown.Elements, shown.Members, at, values);
            return;
        }
        // A menu over a paused window leaves the window's body showing.
        if (!_covering)
            LeftBox(canvas, place, skin, shown.Members, values);
        if (skin.View is { } view)
        {
            // With sheet.townView set and a hub remembered, the hub is painted into the view box
            // in place of the live view.
            if (values.Text("sheet.townView").Length > 0 && _town is { } town)
            {
                _clip = (TownViewLeft, TownViewTop, TownViewLeft + TownViewWidth, TownViewTop + TownViewHeight);
                // Maps the town view's rectangle onto the skin's view box.
                var inner = place.Within((TownViewLeft, TownViewTop, TownViewWidth, TownViewHeight), (view.X, view.Y, view.Width, view.Height));
                // Painting the hub runs Back, which overwrites _set, _frame and _world, so the
                // lines below restore them for this screen.
                Paint(canvas, inner, Narrowed(town), (-1, -1));
                int set = shown.Set, frame = shown.Picture;
                _clip = null;
                _set = set;
                _frame = frame;
                _world = false;
            }
            else if (shown.Name != "Options" || _book is { Name: "World" })
            {
                var (left, top, right, bottom) = place.ToCanvas(view.X, view.Y, view.X + view.Width, view.Y + view.Height);
                canvas.View(left, top, right, bottom);
            }
        }
        Images(canvas, place, skin.Images, values, 0, 0, "");
        // With a view, models and screen icons are painted after the views and portraits, so they
        // sit over the view.
        bool hasView = HasView(shown);
        if (!hasView)
            ScreenIcons();
        // With an open box, elements on the box are held back and painted after it, so they sit on
        // top.
        var open = SkinHover.Open(skin, values);
        Elements(canvas, place, skin, open is not null ? [.. shown.Elements.Where(e => !SkinHover.OnOpenBox(e))] : shown.Elements, shown.Members, at, values,
            hasView ? () => ModelsOverView(canvas, place, skin, shown, ScreenIcons) : null);
        if (open is not null)
        {
            Hover.PaintOpen(canvas, place, open, values);
            Elements(canvas, place, skin, [.. shown.Elements.Where(SkinHover.OnOpenBox)], shown.Members, at, values);
        }
        // The steered member's panel, then the screen's labels last of all.
        SteeredMember(canvas, place, skin, shown.Members);
        Values(canvas, place, skin.Labels, [], values, 0, 0);
    }

    /// <summary>
    /// Before any placement exists, the point is scaled proportionally onto 640×480 and clamped; x
    /// 640 on a 1280-wide canvas gives 320. Math.Max keeps a zero width from dividing by zero.
    /// </summary>
    public (int X, int Y) ToScreen(ICanvas canvas, float x, float y) =>
        Placement?.ToScreen(x, y)
        ?? ((int)Math.Clamp(x * ScreenWidth / Math.Max(1, canvas.Width), 0f, ScreenWidth - 1),
            (int)Math.Clamp(y * ScreenHeight / Math.Max(1, canvas.Height), 0f, ScreenHeight - 1));

    private void Backdrop(ICanvas canvas, UiPlacement place, IEnumerable<Placed> backdrop)
    {
        // Frame pictures are skipped while covering; each picture loads at set 0 and frame 0.
        foreach (var placed in backdrop.Where(p => !p.Frame || !_covering))
            if (Pictures.Picture(placed.Picture, 0, 0) is { } image)
                Backdrop(canvas, place, image, placed.X, placed.Y);
    }

    private void Models(ICanvas canvas, UiPlacement place, ScreenSkin skin, PanelValues values)
    {
        foreach (var (name, box) in skin.Models)
        {
            // A model draws only when the values carry it and its box lies wholly inside the clip.
            if (!values.Models.TryGetValue(name, out var model) || !Inside(box.X, box.Y, box.X + box.Width, box.Y + box.Height))
                continue;
            // On widened screens models inside the town view move sideways by the hub's side
            // shift.
            int x = box.X + ModelShift(place, box.X);
            var (left, top, right, bottom) = place.ToCanvas(x, box.Y, x + box.Width, box.Y + box.Height);
            // Inside a clip the model is drawn under its name plus ".small".
            canvas.Model(_clip.HasValue ? name + ".small" : name, model, left, top, right, bottom);
        }
    }

    /// <summary>Paints the elements in two passes, views and portraits first, then the rest.</summary>
    private void Elements(ICanvas canvas, UiPlacement place, ScreenSkin skin, IReadOnlyCollection<SkinElement> elements, IReadOnlyList<MemberPanel> members, (int X, int Y) at, PanelValues values, Action? overLarge = null)
    {
        // Dialog messages are refilled first, then wrapping lines are spread, and both passes see
        // the results.
        var wrapped = Wrapped(skin, Rewrapped(skin, elements, values));
        // Views and portraits are drawn in the first pass, so all other elements lie over them;
        // overLarge runs between the passes.
        foreach (bool large in new[] { true, false })
        {
            foreach (var e in wrapped)
                if (large == (e.Kind is "View" or "Portrait"))
                    One(canvas, place, skin, e, members, at, values);
            if (large)
                overLarge?.Invoke();
        }
    }

    private void One(ICanvas canvas, UiPlacement place, ScreenSkin skin, SkinElement e, IReadOnlyList<MemberPanel> members, (int X, int Y) at, PanelValues values)
    {
        // Elements not wholly inside the clip are skipped without a note.
        if (!Inside(e.Left, e.Top, e.Right, e.Bottom))
            return;
        // The walk looks rules up with set -1, screens with their own set.
        var rule = ScreenSkins.Rule(skin, e.Command, e.Argument, e.Kind, _world ? -1 : _set, e.Variant);
        if (rule is null)
        {
            // Without a rule the element still shows as a plain box, and the note says why.
            Plain(canvas, place, e);
            Note(e, DrawnAs.Plain, "no rule");
            return;
        }
        if (rule.Hidden)
        {
            Note(e, DrawnAs.Empty, "hidden");
            return;
        }
        List<string> drawn = [];
        // Reset so that a note records only a file this element drew.
        _files = "";
        // Only Member and DragMember elements whose argument indexes the member list get a member.
        var member = e.Command is "Member" or "DragMember" && e.Argument >= 0 && e.Argument < members.Count ? members[e.Argument] : null;
        bool pressed = e.Pressed;
        // Hovered means not pressed and either selected or under the pointer, with inclusive
        // bounds.
        bool over = !pressed && (e.Selected || at.X >= e.Left && at.X <= e.Right && at.Y >= e.Top && at.Y <= e.Bottom);
        // Pressed uses Down, hovered uses Over, and an empty state picture falls back to Up.
        var picture = pressed && rule.Down.Length > 0 ? rule.Down : over && rule.Over.Length > 0 ? rule.Over : rule.Up;
        // A name with braces is formatted with the variant, or with the argument when the variant
        // is negative: "pic{0}" with variant -1 and argument 3 gives "pic3".
        if (picture.Contains('{', StringComparison.Ordinal))
            picture = string.Format(CultureInfo.InvariantCulture, picture, e.Variant >= 0 ? e.Variant : e.Argument);
        if (picture.Length > 0)
        {
            bool view = e.Kind == "View";
            // Views load their picture from the next set, and other elements use their argument as
            // the set.
            if (_pictures.Picture(picture, view ? _set + 1 : e.Argument, _frame) is not { } image)
            {
                Plain(canvas, place, e);
                Note(e, DrawnAs.Plain, "picture " + picture + " not read");
                return;
            }
            // A view wider than the town view gets its blurred sides, and its frame shifts into
            // the middle.
            int shift = view ? BlurredView(canvas, place, image, e) : 0;
            Draw(canvas, place, image, e.Left + shift + rule.X, e.Top + rule.Y);
            Ghost(canvas, place, rule, image, e);
            drawn.Add(picture);
            // Records the picture's file for the note, or empty when the skin does not list it.
            _files = _pictures.Skin.Pictures.TryGetValue(picture, out var source) ? source.File : "";
        }
        else
        {
            // Without a picture the rule's fill and edge colours draw the element, picked by state
            // the same way as pictures.
            var fill = pressed && rule.DownFill.Length > 0 ? rule.DownFill : over && rule.OverFill.Length > 0 ? rule.OverFill : rule.Fill;
            if (fill.Length > 0)
                Fill(canvas, place, e.Left, e.Top, e.Right, e.Bottom, Colours.Of(fill));
            var edge = pressed && rule.DownEdge.Length > 0 ? rule.DownEdge : rule.Edge;
            if (edge.Length > 0)
            {
                Outline(canvas, place, e.Left, e.Top, e.Right, e.Bottom, Colours.Of(edge));
                drawn.Add("edge");
            }
        }
        // Member elements need the skin's member panel: portraits draw the whole panel, and name
        // bars the member's name when the rule writes no text.
        if (skin.Members is { } panel && member is not null)
        {
            if (e.Kind == "Portrait")
            {
                // The element's images are passed in, so they land between the portrait and the
                // damage values.
                MemberPanel(canvas, place, skin, panel, member, e, () => ElementImages(canvas, place, rule, values, e, drawn));
                drawn.Add("member");
            }
            else if (e.Kind == "NameBar" && rule.Text is null && panel.Name is { } name)
            {
                _writer.Text(canvas, place, name, member.Name.ToUpperInvariant(), e.Box, false);
                drawn.Add("name");
            }
        }
        // Icons, text, images, bars and labels come last, then the note on what was drawn.
        var (key, missing) = ValueParts(canvas, place, rule, e, over, values, drawn);
        NoteDrawn(e, rule, drawn, missing ? key : null);
    }

    private void ElementImages(ICanvas canvas, UiPlacement place, ElementRule rule, PanelValues values, SkinElement e, List<string> drawn)
    {
        if (Images(canvas, place, rule.Images, values, e.Left, e.Top, e.Argument.ToString(CultureInfo.InvariantCulture)) > 0)
            drawn.Add("image");
    }

    /// <summary>The icons, text, images, bars and labels an element's rule draws from the panel values. Returns the icon key and
    /// whether that icon had pictures but drew none.</summary>
    private (string Key, bool Missing) ValueParts(ICanvas canvas, UiPlacement place, ElementRule rule, SkinElement e, bool over, PanelValues values, List<string> drawn)
    {
        string elementKey = e.Key;
        // The key is the icon value with {key} filled in, or "Command:Argument" when the icon has
        // no value.
        string key = rule.Icon is { Value.Length: > 0 }
            ? rule.Icon.Value.Replace(KeyName, elementKey, StringComparison.Ordinal)
            : e.Command + ":" + e.Argument.ToString(CultureInfo.InvariantCulture);
        // Only the first icon of the rule draws, under the resolved key.
        bool iconDrawn = rule.Icon is { } icon && Icons(canvas, place, icon with { Value = key }, values, e.Left, e.Top) > 0;
        if (iconDrawn)
            drawn.Add("icon " + key);
        // Missing means the values had pictures for the key but none of them drew, for example a
        // set the icon does not name.
        bool missing = rule.Icon is not null && !iconDrawn && values.PicturesOf(key).Count > 0;
        // The panel value under the element's key replaces the element's own text when the rule
        // asks for it and the value is non-empty.
        string text = rule.TextValue && values.Text(elementKey) is { Length: > 0 } value ? value : e.Text;
        var style = over && rule.OverText is not null ? rule.OverText : rule.Text;
        // Text needs a style and something to show, counting the cursor; it is left out when a
        // value-less icon already drew.
        if (style is not null && text.Length + style.Cursor.Length > 0 && !(iconDrawn && rule.Icon is { Value.Length: 0 }))
        {
            _writer.Text(canvas, place, style, text, e.Box, false);
            drawn.Add("text \"" + text + "\"");
        }
        // Skipped when MemberPanel drew the images between its passes.
        if (!drawn.Contains("member"))
            ElementImages(canvas, place, rule, values, e, drawn);
        // Fills marked Over draw only while hovered, with {key} filled in.
        Bars(canvas, place, [.. rule.Fills.Where(f => over || !f.Over).Select(f => f with { Value = f.Value.Replace(KeyName, elementKey, StringComparison.Ordinal) })], values, e.Left, e.Top);
        // Labels follow the same hover rule, with {key} filled in both the value and the label
        // they stand beside.
        if (rule.Labels.Count > 0
            && Values(canvas, place,
                [.. rule.Labels.Where(l => over || !l.Over).Select(l => l with { Value = l.Value.Replace(KeyName, elementKey, StringComparison.Ordinal), Beside = l.Beside.Replace(KeyName, elementKey, StringComparison.Ordinal) })],
                [], values, e.Left, e.Top) > 0)
            drawn.Add("labels");
        return (key, missing);
    }

    private void NoteDrawn(SkinElement e, ElementRule rule, List<string> drawn, string? missingIcon)
    {
        // A need is met by any drawn entry that starts with it; a need "icon" is met by "icon
        // Member:2".
        var needed = rule.Needs.Where(n => !drawn.Any(d => d.StartsWith(n, StringComparison.Ordinal))).ToList();
        string what = string.Join("; ", drawn);
        // A missing icon is reported ahead of any other outcome.
        if (missingIcon is not null)
        {
            Note(e, DrawnAs.PictureMissing, "icon " + missingIcon + " not drawn");
            return;
        }
        // Blank means a need went unmet, or nothing drew for a rule that does not allow empty.
        if (needed.Count > 0 || drawn.Count == 0 && !rule.Empty)
        {
            Note(e, DrawnAs.Blank, needed.Count > 0
                ? "needs " + string.Join(", ", needed) + "; drew " + what
                : rule.Fill.Length + rule.Edge.Length > 0 ? "a plain fill" : "nothing");
            return;
        }
        Note(e, drawn.Count > 0 ? DrawnAs.Drawn : DrawnAs.Empty, what);
    }

    public List<DrawnElement>? Report { get; set; }

    private void Note(SkinElement e, DrawnAs drawnAs, string detail)
    {
        // Nothing is recorded outside a report screen or inside a clip, so underlays and the town
        // view stay out of the report.
        if (_reportScreen.Length == 0 || _clip.HasValue)
            return;
        var element = new DrawnElement(_reportScreen, e.Command, e.Argument, e.Kind, e.Left, e.Top, e.Right, e.Bottom, drawnAs, detail) { Files = _files };
        Report?.Add(element);
        _seen?.Add(element);
    }

    private int Values(ICanvas canvas, UiPlacement place, IReadOnlyList<LabelPart> labels, IReadOnlyList<IconPart> icons, PanelValues values, int x, int y, IReadOnlyList<FillPart>? bars = null)
    {
        // Icons add what they drew to the count, bars add nothing, and each label with text adds
        // one.
        int count = icons.Sum(icon => Icons(canvas, place, icon, values, x, y));
        Bars(canvas, place, bars ?? Array.Empty<FillPart>(), values, x, y);
        foreach (var label in labels)
        {
            string text = values.Text(label.Value);
            if (text.Length == 0)
                continue;
            count++;
            (int Left, int Top, int Right, int Bottom) box = (x + label.X, y + label.Y, x + label.X + label.Width - 1, y + label.Y + label.Height - 1);
            int aside = Aside(place, label, labels, values, x, y);
            box = (box.Left + aside, box.Top, box.Right + aside, box.Bottom);
            // A font with its own shadow draws the shadow colour in its shadow mode in the same
            // box; otherwise the shadow is the text offset one pixel down and right.
            if (label.Shadow.Length > 0 && _pictures.Font(label.Text.Font) is { Shadow: not null })
                _writer.Text(canvas, place, label.Text with { Colour = label.Shadow }, text, box, true);
            else if (label.Shadow.Length > 0)
                _writer.Text(canvas, place, label.Text with { Colour = label.Shadow }, text, (box.Left + 1, box.Top + 1, box.Right + 1, box.Bottom + 1), false);
            _writer.Text(canvas, place, label.Text, text, box, false);
        }
        return count;
    }

    internal static void Draw(ICanvas canvas, UiPlacement place, SkinImage image, int x, int y)
    {
        // A positive DrawSize overrides the picture's size as the drawn size, and OffsetY moves
        // the picture down.
        var (width, height) = image.DrawSize.Item1 <= 0 ? (image.Width, image.Height) : image.DrawSize;
        var (left, top, right, bottom) = place.ToCanvas(x, y + image.OffsetY, x + width, y + image.OffsetY + height);
        canvas.Image(image.Image, image.X, image.Y, image.Width, image.Height, left, top, right, bottom, White, place.Sampling);
    }

    /// <summary>An element without a rule: a plain box with its text cut to fit.</summary>
    private static void Plain(ICanvas canvas, UiPlacement place, SkinElement e)
    {
        // Text elements get no box, only their text.
        if (e.Kind != "Text")
        {
            Fill(canvas, place, e.Left, e.Top, e.Right, e.Bottom, e.Pressed ? PlainPressed : PlainFill);
            Outline(canvas, place, e.Left, e.Top, e.Right, e.Bottom, PlainEdge);
        }
        if (e.Text.Length > 0)
        {
            var (left, top, right, bottom) = place.ToCanvas(e.Left, e.Top, e.Right, e.Bottom);
            // Allows about 6 canvas pixels per character and 4 pixels of margin; a box 100 wide
            // holds 16 characters.
            int fits = Math.Max(0, (int)((right - left - 4) / 6));
            string text = e.Text.Length <= fits ? e.Text : e.Text[..fits];
            // Centres text 7 pixels high between the box's top and bottom.
            canvas.Write(text, (int)left + 3, (int)((top + bottom - 7) / 2), PlainInk);
        }
    }

    private static void Bars(ICanvas canvas, UiPlacement place, IReadOnlyList<FillPart> bars, PanelValues values, int x, int y)
    {
        foreach (var bar in bars)
        {
            // An Over bar with no value is full; otherwise the value is read as a percent, with 0
            // when it is not a whole number.
            int percent = bar.Over && bar.Value.Length == 0
                ? 100
                : int.TryParse(values.Text(bar.Value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            // Width is capped at the bar's width; a bar of 50 at "40" fills 20 columns, and 0 or
            // below draws nothing.
            int width = Math.Min(bar.Width, bar.Width * percent / 100);
            if (width > 0)
                Fill(canvas, place, x + bar.X, y + bar.Y, x + bar.X + width - 1, y + bar.Y + bar.Height - 1, Colours.Of(bar.Colour));
        }
    }

    internal static void Fill(ICanvas canvas, UiPlacement place, int left, int top, int right, int bottom, (byte r, byte g, byte b) colour)
    {
        // Inclusive screen edges become the canvas span to right + 1; each edge is rounded
        // separately, so fills that share an edge meet without a gap.
        var (x1, y1, x2, y2) = place.ToCanvas(left, top, right + 1, bottom + 1);
        canvas.Fill((int)MathF.Round(x1), (int)MathF.Round(y1), (int)MathF.Round(x2) - 1, (int)MathF.Round(y2) - 1, colour);
    }

    private static void Outline(ICanvas canvas, UiPlacement place, int left, int top, int right, int bottom, (byte r, byte g, byte b) colour)
    {
        var (x1, y1, x2, y2) = place.ToCanvas(left, top, right + 1, bottom + 1);
        // Same span as Fill, drawn as four one-pixel lines.
        int l = (int)MathF.Round(x1), t = (int)MathF.Round(y1), r = (int)MathF.Round(x2) - 1, b = (int)MathF.Round(y2) - 1;
        canvas.Fill(l, t, r, t, colour);
        canvas.Fill(l, b, r, b, colour);
        canvas.Fill(l, t, l, b, colour);
        canvas.Fill(r, t, r, b, colour);
    }

    /// <summary>Overrides the clock the fades and wipes read, in milliseconds; null reads the painter's own clock.</summary>
    public Func<double>? EffectsClockMs { get; init; }
    /// <summary>
    /// The override, when given, wins over the painter's stopwatch.
    /// </summary>
    private double EffectsNow() => EffectsClockMs?.Invoke() ?? _clock.Elapsed.TotalMilliseconds;

    /// <summary>Whether fades and wipes play.</summary>
    public bool Effects { get; set; }

    /// <summary>Begins a fade to black.</summary>
    public void FadeOut()
    {
        // With effects off the step stays -1 and no fade plays; the NaN start makes the next Fade
        // take its own time as the beginning.
        int first = Effects ? 0 : -1;
        double from = double.NaN;
        (_fadeOutStep, _fadeFrom) = (first, from);
    }

    /// <summary>Whether <see cref="FadeOut"/> has begun and the fade has not yet finished.</summary>
    public bool FadingOut => _fadeOutStep is >= 0 and < FadeOutSteps;

    /// <summary>Ends any fade to black and begins a fade in.</summary>
    public void FadeInNext()
    {
        // Cancels a fade to black at once and starts the fade in on the next Fade call.
        int first = Effects ? 0 : -1;
        double from = double.NaN;
        _fadeOutStep = -1;
        _fadeInStep = first;
        _fadeFrom = from;
    }

    /// <summary>Grows the new screen out of a square at the click over the town hub it leaves. False when no wipe runs.</summary>
    private bool Wipe(ICanvas canvas, UiPlacement place, ScreenKind kind, Shown shown, (int X, int Y) at)
    {
        // A wipe starts only with effects on, none running, and an Inn or Building entered
        // straight from the town hub; the rectangles start at the click.
        if (Effects && _wipeFrom is null && kind is ScreenKind.Inn or ScreenKind.Building && _under is { Name: "TownHub" } under)
            (_wipeFrom, _wipeRects, _wipeStart) = (under, WipeRects(at.X, at.Y), EffectsNow());
        // One step every WipeStepMs since the start.
        int step = (int)((EffectsNow() - _wipeStart) / WipeStepMs);
        // When no wipe runs or the last step has passed, the state is cleared and the caller
        // paints normally.
        if (_wipeFrom is not { } from || step >= WipeSteps)
        {
            _wipeFrom = null;
            return false;
        }
        // The hub is painted in full, then the new screen's back only inside this step's
        // rectangle; its elements wait until the wipe ends.
        Paint(canvas, place, from, (-1, -1));
        _clip = _wipeRects[step];
        Back(canvas, place, shown);
        _clip = null;
        return true;
    }

    /// <summary>The rectangles a wipe grows through from the click, one per step, kept inside the play area.</summary>
    internal static (int Left, int Top, int Right, int Bottom)[] WipeRects(int clickX, int clickY)
    {
        // The first rectangle is an 18×18 square at the click.
        float x = clickX, y = clickY;
        float width = 18, height = 18;
        // Each step moves the left edge a 48th of its start distance to WipeLeft, and widens by
        // that plus a 48th of the right edge's distance to WipeRight. A click at x 320 moves left
        // by 4.58 and widens by 8.79 per step.
        float growX = (clickX - WipeLeft) * WipeShare;
        float slideX = growX + (WipeRight - (clickX + 18)) * WipeShare;
        // Vertically the same, with the top measured from row 0, which is WipeTop.
        float growY = clickY * WipeShare;
        float slideY = growY + (WipeBottom - (clickY + 18)) * WipeShare;
        var rects = new (int Left, int Top, int Right, int Bottom)[WipeSteps];
        for (int step = 0; step < WipeSteps; step++)
        {
            // Each rectangle is stored before growing, so step 0 is the square itself.
            rects[step] = ((int)x, (int)y, (int)x + (int)width, (int)y + (int)height);
            float newX = x - growX, newWidth = width + slideX;
            float newY = y - growY;
            height += slideY;
            (y, width, x) = (newY, newWidth, newX);
            // Keeps the rectangle inside the area after each growth.
            x = (int)x < WipeLeft ? WipeLeft : x;
            width = (int)x + (int)width > WipeRight ? WipeRight - x : width;
            y = (int)y < WipeTop ? WipeTop : y;
            height = (int)y + (int)height > WipeBottom ? WipeBottom - y : height;
        }
        return rects;
    }


    private void Fade(ICanvas canvas)
    {
        if (FadingOut)
        {
            // The step is one more than the passes counted, capped at 32.
            int step = _fadeOutStep = Math.Min(FadeOutSteps, 1 + FadePasses());
            // Red and blue (the same value) reach 255 at step 31, and green at step 32; step 16
            // subtracts 131, 129 and 131.
            byte blue = (byte)Math.Min(255, step * 255 / (FadeOutSteps - 1)), green = (byte)Math.Min(255, 2 * step * 255 / (2 * FadeOutSteps - 1));
            // Once the step reaches FadeOutSteps, FadingOut is false and this branch no longer
            // runs.
            canvas.Subtract(0, 0, canvas.Width - 1, canvas.Height - 1, (blue, green, blue));
        }
        else if (_fadeInStep >= 0)
        {
            // The fade in ends after 8 passes and goes back to -1; before that the canvas is
            // dimmed by pass / 8.
            _fadeInStep = FadePasses();
            if (_fadeInStep >= FadeInSteps)
                _fadeInStep = -1;
            else
                canvas.Dim(0, 0, canvas.Width - 1, canvas.Height - 1, (float)_fadeInStep / FadeInSteps);
        }
    }

    private int FadePasses()
    {
        double now = EffectsNow();
        // The first call in a fade fixes its start.
        _fadeFrom = double.IsNaN(_fadeFrom) ? now : _fadeFrom;
        // Counts whole passes; the small addition keeps a pass from ending up just short through
        // rounding.
        return (int)((now - _fadeFrom) / FadePassMs + 1e-6);
    }

    /// <summary>Whether painting keeps the drawn elements for <see cref="ElementAt"/>.</summary>
    public bool KeepsElements { get; set; }
    /// <summary>The smallest element drawn over a point, in screen coordinates; elements that drew nothing come last.</summary>
    public DrawnElement? ElementAt((int X, int Y) at)
    {
        if (_seen == null)
            return null;
        // Among elements containing the point, ones that drew something come before empty ones,
        // then the smallest area wins.
        return _seen.Where(e => at.X >= e.Left && at.X <= e.Right && at.Y >= e.Top && at.Y <= e.Bottom)
            .MinBy(e => (e.As == DrawnAs.Empty ? 1 : 0, (e.Right - e.Left + 1) * (e.Bottom - e.Top + 1)));
    }
    private void BeginSeen() => _seen = KeepsElements ? [] : null;

    /// The font an inspect box draws in.
    private const string InspectFont = "dialog";

    /// Pixels around a box's text and between it and the pointer.
    private const int BoxPad = 4, BoxGap = 14;
    private static readonly (byte R, byte G, byte B) BoxBack = (14, 10, 6), BoxEdge = (176, 140, 70), BoxInk = (238, 224, 184), MarkInk = (255, 90, 60);
    private int _pixelsPerCanvas = 1;
    /// A box of lines where the point is, clamped onto the screen: the inspector's label for what is drawn at the point.
    public void InspectBox(ICanvas canvas, IReadOnlyList<string> lines, (int X, int Y) at, int textWidth = 0)
    {
        // Needs a placement and at least one line.
        if (Placement is not { } place || lines.Count == 0)
            return;
        var font = Pictures.Font(InspectFont);
        // Without the dialog font, 7-pixel rows are assumed.
        int ascent = font?.Height ?? 7;
        int row = (font?.Height ?? 7) + 2;
        int width = Math.Max(textWidth, lines.Max(TextWidth)) + BoxPad * 2;
        // The gap below the last row is taken off, so the padding is even at top and bottom.
        int height = lines.Count * row + BoxPad * 2 - (row - ascent);
        // The box sits below and right of the point by BoxGap, flips to the other side where it
        // would run off 640×480, and is then clamped onto the screen.
        int left = at.X + BoxGap + width > ScreenWidth ? at.X - BoxGap - width : at.X + BoxGap;
        int top = at.Y + BoxGap + height > ScreenHeight ? at.Y - BoxGap - height : at.Y + BoxGap;
        left = Math.Clamp(left, 0, Math.Max(0, ScreenWidth - width));
        top = Math.Clamp(top, 0, Math.Max(0, ScreenHeight - height));
        var a = place.ToCanvas(left, top, left + width, top + height);
        // Shaded background, then a one-pixel edge on all four sides.
        canvas.Shade((int)a.Left, (int)a.Top, (int)(a.Right - a.Left), (int)(a.Bottom - a.Top), BoxBack);
        canvas.Fill((int)a.Left, (int)a.Top, (int)a.Right, (int)a.Top, BoxEdge);
        canvas.Fill((int)a.Left, (int)a.Bottom, (int)a.Right, (int)a.Bottom, BoxEdge);
        canvas.Fill((int)a.Left, (int)a.Top, (int)a.Left, (int)a.Bottom, BoxEdge);
        canvas.Fill((int)a.Right, (int)a.Top, (int)a.Right, (int)a.Bottom, BoxEdge);
        for (int i = 0; i < lines.Count; i++)
            _writer.Line(canvas, place, font!, lines[i], left + BoxPad, top + BoxPad + i * row, BoxInk);
    }

    /// The width a box line measures in the inspector's font.
    public int TextWidth(string text) => _writer.Measure(Pictures.Font(InspectFont), text, 0f);

    /// A small cross over the point the inspector boxed.
    public void InspectCross(ICanvas canvas, (int X, int Y) at)
    {
        if (Placement is not { } place)
            return;
        // A cross 12 screen units wide and high, centred on the point.
        var a = place.ToCanvas(at.X - 6, at.Y - 6, at.X + 6, at.Y + 6);
        int x = (int)((a.Left + a.Right) / 2), y = (int)((a.Top + a.Bottom) / 2);
        canvas.Fill((int)a.Left, y, (int)a.Right, y, MarkInk);
        canvas.Fill(x, (int)a.Top, x, (int)a.Bottom, MarkInk);
    }

    /// <summary>A member's portrait, its meters and its values; the damage values are drawn after <paramref name="overPortrait"/>.</summary>
    private void MemberPanel(ICanvas canvas, UiPlacement place, ScreenSkin skin, MemberPanelSkin panel, MemberPanel member, SkinElement e, Action overPortrait)
    {
        // A dead member with a dead picture in the skin uses it; otherwise the portrait, or no
        // picture when the index is negative.
        var portrait = member.DeadPortrait >= 0 && skin.DeadPortrait.Length > 0
            ? _pictures.Picture(skin.DeadPortrait, member.DeadPortrait, 0)
            : member.Portrait >= 0
                ? _pictures.Picture(panel.Portrait, member.Portrait, 0)
                : null;
        if (portrait is { } image)
        {
            Draw(canvas, place, image, e.Left + panel.PortraitX, e.Top + panel.PortraitY);
            // The steered member's portrait gets an outline in the panel's colour.
            if (member.Steered && panel.SteeredEdge.Length > 0)
                Outline(canvas, place, e.Left + panel.PortraitX, e.Top + panel.PortraitY, e.Left + panel.PortraitX + image.Width - 1, e.Top + panel.PortraitY + image.Height - 1, Colours.Of(panel.SteeredEdge));
        }
        // Hit points draw only with a positive maximum.
        if (panel.HitPoints is { } hits && member.MaxHitPoints > 0)
            Bar(canvas, place, hits, member.HitPoints, member.MaxHitPoints, e);
        if (panel.Mana is { } mana)
        {
            var (now, most) = SecondBar(member);
            if (most > 0)
                Bar(canvas, place, mana, now, most, e);
        }
        // Non-damage values, then the caller's images, then the damage values, so damage lies over
        // everything else.
        Values(canvas, place, [.. skin.MemberLabels.Where(l => !DamageValues(l.Value))], [.. skin.MemberIcons.Where(i => !DamageValues(i.Value))], member.Values, e.Left, e.Top);
        overPortrait();
        Values(canvas, place, [.. skin.MemberLabels.Where(l => DamageValues(l.Value))], [.. skin.MemberIcons.Where(i => DamageValues(i.Value))], member.Values, e.Left, e.Top);
    }

    /// The values a member's second meter shows: its own second bar when it has a maximum, its mana otherwise.
    private static (int Now, int Most) SecondBar(MemberPanel member) =>
        member.SecondBarMost > 0 ? (member.SecondBar, member.SecondBarMost) : (member.Mana, member.MaxMana);

    private void SteeredMember(ICanvas canvas, UiPlacement place, ScreenSkin skin, IReadOnlyList<MemberPanel> members)
    {
        // Prefers the member marked Column, else the steered one; needs the skin's steered box.
        if (skin.Members is not { Steered: { } box } || (members.FirstOrDefault(m => m.Column) ?? members.FirstOrDefault(m => m.Steered)) is not { } member)
            return;
        if (skin.Members.Name is { } name)
            _writer.Text(canvas, place, name with { X = 0, Y = 0 }, member.Name.ToUpperInvariant(), (box.NameX, box.NameY, box.NameX + 80, box.NameY + BoxGap), false);
        // Element whose left 0 and top BarY give Bar its origin; X and Y of each bar are replaced
        // by the box's columns and 0.
        var barOrigin = new SkinElement("Member", 0, "Portrait", 0, box.BarY, 0, box.BarY, "", false, false);
        if (skin.Members.HitPoints is { } hits && member.MaxHitPoints > 0)
            Bar(canvas, place, hits with { X = box.HitX, Y = 0 }, member.HitPoints, member.MaxHitPoints, barOrigin);
        if (skin.Members.Mana is { } mana)
        {
            var (now, most) = SecondBar(member);
            if (most > 0)
                Bar(canvas, place, mana with { X = box.ManaX, Y = 0 }, now, most, barOrigin);
        }
        Values(canvas, place, skin.SteeredLabels, skin.SteeredIcons, member.Values, 0, 0);
    }

    /// A meter: the empty picture over the unfilled rows and the full picture cut to the filled rows from the bottom, its
    /// colour picked from the filled share when the bar ramps.
    private void Bar(ICanvas canvas, UiPlacement place, BarSkin bar, int now, int most, SkinElement e)
    {
        // Rows filled out of 56; 30 of 60 gives 28, and negative values give 0.
        int stage = Math.Clamp(BarRows * Math.Max(0, now) / most, 0, BarRows);
        // A ramping bar picks colour 1 to 5 from the filled rows: 56 gives 1, 28 gives 3, and 6 or
        // fewer give 5.
        int colour = bar.Ramp ? Math.Clamp(5 - (stage - 6) / 11, 1, 5) : 1;
        int x = e.Left + bar.X, y = e.Top + bar.Y;
        // The empty picture shows over the unfilled rows at the top.
        if (_pictures.Picture(bar.Empty, 0, 0) is { } empty && stage < BarRows)
            Draw(canvas, place, empty with { Height = Math.Min(empty.Height, BarRows - stage) }, x, y);
        if (_pictures.Picture(bar.Full, colour, 0) is { } full && stage > 0)
        {
            // The full picture's bottom rows are drawn at the bottom; with 28 filled, rows 28..55
            // are full.
            int shown = Math.Min(stage, full.Height);
            Draw(canvas, place, full with { Y = full.Y + full.Height - shown, Height = shown }, x, y + BarRows - shown);
        }
    }
    private SkinImage Clipped(SkinImage image, int x, int y, out int left, out int top)
    {
        left = x;
        top = y;
        // Nothing is cut without a clip or when the picture has its own draw size.
        if (_clip is not { } clip || image.DrawSize.Item1 > 0)
            return image;
        int sourceLeft = Math.Max(x, clip.Left);
        int sourceTop = Math.Max(y, clip.Top);
        int sourceRight = Math.Min(x + image.Width, clip.Right);
        int sourceBottom = Math.Min(y + image.Height, clip.Bottom);
        int right = sourceRight;
        int bottom = sourceBottom;
        int width = right - sourceLeft;
        int height = bottom - sourceTop;
        // Outside the clip the picture comes back with zero width.
        if (width <= 0 || height <= 0)
            return image with { Width = 0 };
        left = sourceLeft;
        top = sourceTop;
        // The source moves by as much as the clipped edge moved: at x 80 with clip left 100, the
        // source starts 20 pixels in.
        return image with { X = image.X + sourceLeft - x, Y = image.Y + sourceTop - y, Width = width, Height = height };
    }
    private bool Inside(int left, int top, int right, int bottom) =>
        _clip is not { } clip ||
        left >= clip.Left && top >= clip.Top && right <= clip.Right && bottom <= clip.Bottom;

    /// <summary>The backdrop and the first picture of the screen's set, and its models when it has no view.</summary>
    private void Back(ICanvas canvas, UiPlacement place, Shown shown)
    {
        var skin = Pictures.Skin.Screen(shown.Name);
        (_set, _frame, _world) = (shown.Set, shown.Picture, shown.Name == "World");
        Backdrop(canvas, place, skin.Backdrop);
        Backdrop(canvas, place, Set(skin, shown).Take(1));
        // Without a view, models go right over the back; with a view, ModelsOverView draws them
        // after the views.
        if (!HasView(shown))
            Models(canvas, place, skin, shown.Values);
    }

    private static bool HasView(Shown shown) => shown.Elements.Any(e => e.Kind == "View");

    private void ModelsOverView(ICanvas canvas, UiPlacement place, ScreenSkin skin, Shown shown, Action over)
    {
        Models(canvas, place, skin, shown.Values);
        over();
    }

    /// <summary>
    /// Set pictures are keyed by the set number as an invariant string; a set the skin lacks has
    /// none.
    /// </summary>
    private static IReadOnlyList<Placed> Set(ScreenSkin skin, Shown shown) =>
        skin.Sets.TryGetValue(shown.Set.ToString(CultureInfo.InvariantCulture), out var set) ? set : new List<Placed>();

    private int Icons(ICanvas canvas, UiPlacement place, IconPart icon, PanelValues values, int x, int y)
    {
        var pictures = values.PicturesOf(icon.Value);
        int drawn = 0;
        // Draws up to Most pictures, or all of them when Most is 0.
        for (int i = 0; i < pictures.Count && (icon.Most == 0 || i < icon.Most); i++)
        {
            // With PerRow set, pictures wrap onto rows; otherwise they form one row.
            var (column, row) = icon.PerRow <= 0 ? (i, 0) : (i % icon.PerRow, i / icon.PerRow);
            // A picture whose set the icon does not name, or that fails to load, is skipped and
            // not counted.
            if (!icon.Sets.TryGetValue(pictures[i].Set, out var name) || Pictures.Picture(name, pictures[i].Number, 0) is not { } image)
                continue;
            int left = x + icon.X + icon.StepX * column - (icon.Centre ? image.Width / 2 : 0);
            int top = y + icon.Y + icon.StepY * row;
            // The shade is drawn a pixel up and left, under the picture.
            if (icon.Shade)
                Draw(canvas, place, Pictures.Shade(image), left - 1, top - 1);
            // On widened screens an icon at the town view's left from row 289 down goes through
            // Backdrop, so the bottom bar stretches.
            if (place.Wide > 0 && left == TownViewLeft && top >= 289)
                Backdrop(canvas, place, image, left, top);
            else
                Draw(canvas, place, image, left, top);
            drawn++;
        }
        return drawn;
    }

    private void Ghost(ICanvas canvas, UiPlacement place, ElementRule rule, SkinImage image, SkinElement e)
    {
        // A negative ghost value means no ghost.
        if (rule.Ghost < 0)
            return;
        // The ghost is inset by the ghost value on each side of the picture.
        var (width, height) = (image.Width - 2 * rule.Ghost, image.Height - 2 * rule.Ghost);
        Draw(canvas, place, Pictures.Ghost(width, height), e.Left + rule.X + rule.Ghost, e.Top + rule.Y + rule.Ghost);
    }

    private static int Images(ICanvas canvas, UiPlacement place, IReadOnlyList<ImagePart> parts, PanelValues values, int x, int y, string argument)
    {
        int count = 0;
        foreach (var part in parts)
        {
            // {argument} in a value is replaced by the element's argument; parts without an image
            // in the values are skipped.
            if (!values.Images.TryGetValue(part.Value.Replace("{argument}", argument, StringComparison.Ordinal), out var image))
                continue;
            var (left, top, right, bottom) = place.ToCanvas(x + part.X, y + part.Y, x + part.X + part.Width, y + part.Y + part.Height);
            canvas.Image(image, 0, 0, image.Width, image.Height, left, top, right, bottom, White, Sampling.Smooth);
            count++;
        }
        return count;
    }

    /// <summary>The held item centred on the pointer, or else the pointer's own picture at its hot spot.</summary>
    private void Pointer(ICanvas canvas, UiPlacement place, (float X, float Y)? at, string name, PanelValues values)
    {
        if (at is not { } point)
            return;
        var held = values.PicturesOf(HeldValue);
        // The first held picture wins over the cursor and is centred on the point at the
        // placement's scale.
        if (held is { Count: >= 1 } && _pictures.Skin.Pointers.TryGetValue(HeldValue, out var heldName) && _pictures.Picture(heldName, held[0].Number, 0) is { } item)
        {
            float left = point.X - item.Width * place.Scale / 2f, top = point.Y - item.Height * place.Scale / 2f;
            canvas.Image(item.Image, item.X, item.Y, item.Width, item.Height, left, top, left + item.Width * place.Scale, top + item.Height * place.Scale, White, place.Sampling);
            return;
        }
        // With help cursors the named shape is used, otherwise the default; without a picture
        // nothing is drawn.
        if (_pictures.Pointer(HelpCursors ? name : "") is not { } cursor)
            return;
        // Frames lie side by side in one picture, and the clock picks the frame.
        int frame = cursor.FrameAt(_clock.ElapsedMilliseconds);
        float x = point.X - cursor.HotX * place.Scale, y = point.Y - cursor.HotY * place.Scale;
        canvas.Image(cursor.Picture, frame * cursor.FrameWidth, 0, cursor.FrameWidth, cursor.FrameHeight, x, y, x + cursor.FrameWidth * place.Scale, y + cursor.FrameHeight * place.Scale, White, place.Sampling);
    }

    public bool WideTown { get; set; }
    /// <summary>
    /// The wide room the placement gives, or 0 unless WideTown is set.
    /// </summary>
    public int WideRoom => WideTown && Placement is { } place ? place.Room : 0;

    /// <summary>A backdrop picture; on a widened screen the right side moves out and the bottom bar stretches by repeating its middle.</summary>
    private void Backdrop(ICanvas canvas, UiPlacement place, SkinImage image, int x, int y)
    {
        // On narrow screens the picture is cut to any clip.
        if (place.Wide == 0)
        {
            Draw(canvas, place, Clipped(image, x, y, out int left, out int top), left, top);
            return;
        }
        // Pictures right of the town view move right by the wide columns.
        if (x >= TownViewLeft + TownViewWidth)
        {
            Draw(canvas, place, image, x + place.Wide, y);
            return;
        }
        // Only a bar picture at the town view's left from row 289 down, and wide enough to slice,
        // is stretched.
        if (x != TownViewLeft || y < 289 || image.Width < BarSliceLeft + BarSliceWidth)
        {
            Draw(canvas, place, image, x, y);
            return;
        }
        const int rest = BarSliceLeft + BarSliceWidth;
        // The first 60 columns stay, the 320-column middle repeats across Wide + 320 columns, and
        // the rest moves right by Wide. With Wide 100 the middle is drawn 320 then 100 columns
        // wide.
        Draw(canvas, place, image with { Width = BarSliceLeft }, x, y);
        for (int d = 0; d < place.Wide + BarSliceWidth; d += BarSliceWidth)
        {
            int width = Math.Min(BarSliceWidth, place.Wide + BarSliceWidth - d);
            Draw(canvas, place, image with { X = image.X + BarSliceLeft, Width = width }, x + BarSliceLeft + d, y);
        }
        Draw(canvas, place, image with { X = image.X + rest, Width = image.Width - rest }, x + rest + place.Wide, y);
    }

    private static int ModelShift(UiPlacement place, int x) =>
        place.Wide <= 0 || x < TownViewLeft || x >= TownViewLeft + TownViewWidth ? 0 : WideHubPlaces.Side(place.Wide);

    /// <summary>
    /// Half the view's width beyond 440; a view from 0 to 639 gives 99.
    /// </summary>
    private static int ViewSide(SkinElement e) => Math.Max(0, (e.Right - e.Left - TownViewWidth) / 2);

    /// <summary>Fills a view wider than the town view black, with a blur of its frame when bands are blurred, and edges the middle;
    /// returns the shift of the frame into the middle.</summary>
    private int BlurredView(ICanvas canvas, UiPlacement place, SkinImage frame, SkinElement view)
    {
        int side = ViewSide(view);
        if (side == 0)
            return 0;
        var (left, top, right, bottom) = place.ToCanvas(view.Left, view.Top, view.Right, view.Bottom);
        (int Left, int Top, int Right, int Bottom) box = ((int)MathF.Floor(left), (int)MathF.Floor(top), (int)MathF.Ceiling(right), (int)MathF.Ceiling(bottom));
        // The view's box is filled black first, then covered by a blur of the frame when bands are
        // blurred.
        canvas.Fill(box.Left, box.Top, box.Right - 1, box.Bottom - 1, (0, 0, 0));
        if (BlurredBands)
            Cover(canvas, Blurred(frame), box, box, true);
        // The middle spans the town view's width after the side, and the edges are drawn just
        // outside it.
        var (innerLeft, _, innerRight, _) = place.ToCanvas(view.Left + side, view.Top, view.Left + side + TownViewWidth, view.Bottom);
        int edgeLeft = (int)MathF.Floor(innerLeft), edgeRight = (int)MathF.Ceiling(innerRight);
        canvas.Fill(edgeLeft - EdgeWidth, box.Top, edgeLeft - 1, box.Bottom - 1, Edge);
        canvas.Fill(edgeRight, box.Top, edgeRight + EdgeWidth - 1, box.Bottom - 1, Edge);
        return side;
    }

    /// <summary>
    /// A widened hub's elements are mapped back to narrow places so it fits the town view.
    /// </summary>
    private static Shown Narrowed(Shown shown) =>
        shown.Wide == 0
            ? shown
            : shown with
            {
                Wide = 0,
                Elements = [.. shown.Elements.Select(e =>
                {
                    var (left, top, right, bottom) = WideHubPlaces.Narrow(e.Left, e.Top, e.Right, e.Bottom, e.Kind, shown.Wide);
                    return e with { Left = left, Top = top, Right = right, Bottom = bottom };
                })]
            };

    private UiPlacement Place(ICanvas canvas, int pixelsPerCanvas, string screen, ScreenSkin skin, int wide = 0)
    {
        var key = (canvas.Width, canvas.Height, pixelsPerCanvas, screen, Scaling, wide);
        // Recorded for MenuOver, which has no density of its own.
        _pixelsPerCanvas = pixelsPerCanvas;
        if (Placement is null || _placedFor != key)
        {
            Placement = new UiPlacement(canvas.Width, canvas.Height, pixelsPerCanvas, Scaling, skin.Regions, wide);
            _placedFor = key;
        }
        return Placement;
    }

    /// <summary>Wraps the text of wrapping lines over the line elements, adding lines above the first where the text needs more.</summary>
    private IReadOnlyCollection<SkinElement> Wrapped(ScreenSkin skin, IReadOnlyCollection<SkinElement> elements)
    {
        // Lines are the elements whose rule wraps, looked up with variant -1.
        var lines = elements.Where(e => ScreenSkins.Rule(skin, e.Command, e.Argument, e.Kind, _world ? -1 : _set, -1) is { Wrap: > 0 }).ToList();
        // The first line's rule gives the width, the rows and the text style; without a style
        // nothing changes.
        if (lines.Count == 0 || ScreenSkins.Rule(skin, lines[0].Command, lines[0].Argument, lines[0].Kind, _world ? -1 : _set, -1) is not { Text: { } style } rule)
            return elements;
        int width = rule.Wrap;
        int rows = rule.WrapRows;
        // Added lines are stacked upward by the first line's height.
        int step = lines[0].Bottom - lines[0].Top;
        // All texts are broken to the width, and only the last max(rows, line count) are kept.
        var texts = lines.Where(e => e.Text.Length > 0)
            .Select(e => e.Text)
            .SelectMany(t => _writer.Broken(style, t, width))
            .TakeLast(Math.Max(rows, lines.Count))
            .ToList();
        // Texts beyond the line count get new lines above the first; 3 lines and 5 texts add 2
        // lines, the farther one first.
        var placed = Enumerable.Range(1, Math.Max(0, texts.Count - lines.Count))
            .Reverse()
            .Select(k => lines[0] with { Top = lines[0].Top - k * step, Bottom = lines[0].Bottom - k * step })
            .Concat(lines)
            .ToList();
        // Empty strings pad the top when there are fewer texts than lines, so the text ends on the
        // last line.
        var filled = Enumerable.Repeat("", placed.Count - texts.Count).Concat(texts).ToList();
        // Other elements come first, then the lines in order from the top.
        return [.. elements.Where(e => !lines.Contains(e)), .. placed.Select((e, i) => e with { Text = filled[i] })];
    }

    /// <summary>Refills the open dialog's text lines with its messages broken to the dialog's width, the last lines kept.</summary>
    private IReadOnlyCollection<SkinElement> Rewrapped(ScreenSkin skin, IReadOnlyCollection<SkinElement> elements, PanelValues values)
    {
        // Only HD text is refilled, and only when dialog.window names the command of the dialog's
        // lines.
        if (_writer.Mode != TextMode.Hd || values.Text("dialog.window") is not { Length: > 0 } command)
            return elements;
        var lines = elements.Where(e => e.Command == command && e.Kind == "Text" && e.Argument >= 0).OrderBy(e => e.Top).ToList();
        var messages = DialogMessages.Of(values.Text);
        if (lines.Count == 0 || messages.Count == 0
            || ScreenSkins.Rule(skin, lines[0].Command, lines[0].Argument, lines[0].Kind, _world ? -1 : _set, -1) is not { Text: { } style })
            return elements;
        // Messages are broken to 408 wide, and the last ones that fit the lines are kept.
        var broken = messages.SelectMany(m => _writer.Broken(style, m, 408)).TakeLast(lines.Count).ToList();
        int empty = lines.Count - broken.Count;
        List<SkinElement> result = [];
        foreach (var e in elements)
        {
            int index = lines.IndexOf(e);
            // Leading lines without text are left out; the others take the broken text in order.
            if (index < 0 || index >= empty)
                result.Add(index >= 0 ? e with { Text = broken[index - empty] } : e);
        }
        return result;
    }

    /// <summary>The shift that keeps a label's ink as far from the label it stands beside as their boxes are.</summary>
    private int Aside(UiPlacement place, LabelPart label, IReadOnlyList<LabelPart> labels, PanelValues values, int x, int y)
    {
        (int, int, int, int) Box(LabelPart l) => (x + l.X, y + l.Y, x + l.X + l.Width - 1, y + l.Y + l.Height - 1);

        // Shifts only in HD text, for a label beside another label when both have text.
        if (_writer.Mode != TextMode.Hd || label.Beside.Length == 0
            || labels.FirstOrDefault(l => l.Value == label.Beside) is not { } beside
            || values.Text(beside.Value) is not { Length: > 0 } besideText
            || values.Text(label.Value) is not { Length: > 0 } text)
            return 0;
        // Each label yields two spans from InkSpan, one per mode; any missing span means no shift.
        if (_writer.InkSpan(place, label.Text, text, Box(label), true) is not { } ink
            || _writer.InkSpan(place, beside.Text, besideText, Box(beside), true) is not { } besideInk
            || _writer.InkSpan(place, label.Text, text, Box(label), false) is not { } span
            || _writer.InkSpan(place, beside.Text, besideText, Box(beside), false) is not { } besideSpan)
            return 0;
        // The shift is the gap between inks less the gap between boxes, rounded up after a 0.01
        // allowance and signed by which side the label is on; an ink gap of 6 against a box gap of
        // 4 gives -2.
        return ink.Item2 <= besideInk.Item1
            ? -(int)MathF.Ceiling(besideInk.Item1 - ink.Item2 - (besideSpan.Item1 - span.Item2) - 0.01f)
            : (int)MathF.Ceiling(ink.Item1 - besideInk.Item2 - (span.Item1 - besideSpan.Item2) - 0.01f);
    }

    /// <summary>
    /// The bottom bar's first 60 columns stay fixed, and its next 320 columns repeat when the
    /// screen widens.
    /// </summary>
    private const int BarSliceLeft = 60, BarSliceWidth = 320;
    internal static bool DamageValues(string value) => value == DamageValue;

    /// <summary>
    /// A screen as painted: Set and Picture are the picture set and frame, and Wide counts its
    /// extra columns.
    /// </summary>
    private sealed record Shown(string Name, int Set, int Picture, IReadOnlyList<SkinElement> Elements, IReadOnlyList<MemberPanel> Members, PanelValues Values, int Wide = 0);
}
