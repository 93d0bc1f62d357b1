using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Launcher;

/// <summary>
/// The setup window. It has tabs of settings and folders over the game's title painting, or
/// over a drawn stand-in where the game's art is missing. Below them sit a notice line and the
/// Play and Quit plates.
///
/// Everything is drawn by hand. Hit areas are recorded on each draw.
/// </summary>
sealed class LauncherScreen
{
    /// <summary>The design size everything below is measured in.</summary>
    public const int DesignWidth = 1280;
    public const int DesignHeight = 720;

    /// <summary>
    /// None comes first so that a default hotspot tuple, which is what a lookup that hits nothing
    /// returns, reads as no target.
    /// </summary>
    public enum Kind { None, Tab, Row, Play, Quit, Report }

    /// <summary>Which part of a row a click is on.</summary>
    public enum Part { Body, Previous, Next, Browse }

    const uint Black = 0x000000;
    const uint PanelFill = 0x1A1714;       // the panel's flat stand-in
    const uint RowFill = 0x24201B;         // a row
    const uint FocusFill = 0x3A3022;       // the row in focus, warm
    const uint HoverFill = 0x2D261D;
    const uint FieldFill = 0x110E0B;       // a path field
    const uint Gold = 0xE3B64F;            // selection, focus and editing
    const uint GoldDim = 0x8C6B2E;         // borders and rules
    const uint Cream = 0xEADFC8;           // text
    const uint Label = 0xB59F78;           // tab and key text
    const uint Grey = 0x9A8F7C;            // explanations, locked values
    const uint Green = 0x8FCB6A;           // a playable game folder
    const uint PaleRed = 0xF0907A;         // problems
    const uint LampLight = 0xFFF4DA;       // a focused button's inner wash
    const uint GlowLight = 0xFFD98A;       // a focused button's outer glow

    // Layout, in design pixels.
    const int TabsY = 168, TabHeight = 46, TabGap = 8;
    const int RowsTop = 230, RowsBottom = 576;
    const int RowLeft = 76, RowWidth = 1128;
    const int LabelX = 100, ValueX = 420, ValueRight = 1188;
    const int SubtitleY = 136;
    static readonly (int X, int Y, int Width, int Height) PanelBox = (64, 214, 1152, 376);
    static readonly (int X, int Y, int Width, int Height) NoticeBox = (64, 600, 676, 56);
    static readonly (int X, int Y, int Width, int Height) ReportLink = (66, 658, 420, 24);
    static readonly (int X, int Y, int Width, int Height) QuitBox = (756, 606, 204, 52);
    static readonly (int X, int Y, int Width, int Height) PlayBox = (984, 598, 232, 66);
    const int TallRow = 92;     // a folder row: its field and its hint line
    const int SettingsRow = 52; // a game setting row, at most
    internal const string AdvancedHeading = "Advanced";

    /// <summary>
    /// The painting's focal point, as a fraction of its size, and the design position it is
    /// placed on.
    /// </summary>
    const double FocusX = 0.5, FocusY = 0.105;
    const double FocusAtX = 640, FocusAtY = 76;
    const double PaintingScale = 1.0;

    static bool HasPainting => Assets.Art("background") is not null;

    /// <summary>
    /// The window's background. Where the game's art is here, this is its title painting, panned
    /// so that its focal point lands on the same design position at any window size. Where it is
    /// not, a drawn noise scene stands in. A vignette then goes over the whole window.
    /// </summary>
    static void DrawPainting(Canvas canvas, View v)
    {
        var had = Assets.Art("background");
        if (had is null)
        {
            canvas.Paint(new Rect(0, 0, canvas.Width, canvas.Height), (x, y) =>
            {
                // Two octaves of value noise: coarse at 37 px with weight 0.6 and fine at 5 px
                // with weight 0.4. The grain stays in 0–1 and lifts the sky by at most 40 of 255.
                var grain = 0.6 * Noise(x / 37.0, y / 37.0, 5) + 0.4 * Noise(x / 5.0, y / 5.0, 6);
                // The sky darkens downward and reaches its darkest at 1 / 1.2, about 83% of the
                // height. Below that it stays clamped.
                var sky = Colours.Mix(0x37322C, 0x12100E, (int)(255 * Math.Clamp(y / (double)canvas.Height * 1.2, 0, 1)));
                return Colours.Mix(sky, 0x6A6256, (int)(40 * grain));
            });
        }
        else
        {
            // Where the focal point goes, in this window's pixels. The zoom is at least the
            // design's own, and large enough that the painting covers the whole window.
            var focusX = v.OffsetX + FocusAtX * v.Scale;
            var focusY = v.OffsetY + FocusAtY * v.Scale;
            var sourceX = FocusX * had.Width;
            var sourceY = FocusY * had.Height;
            // The zoom is the largest of three floors: the design's own zoom at this scale, and
            // for each side the zoom at which the painting just reaches that window edge from the
            // focal point. For the left edge, sourceX − focusX / zoom ≥ 0 needs zoom ≥ focusX /
            // sourceX; the right, top and bottom work the same way. So the crop never runs off the
            // painting and no bare edge shows.
            var zoom = Math.Max(
                (DesignWidth / (double)had.Width) * v.Scale,
                Math.Max(Math.Max(focusX / sourceX, (canvas.Width - focusX) / (had.Width - sourceX)),
                    Math.Max(focusY / sourceY, (canvas.Height - focusY) / (had.Height - sourceY))));
            // The crop's top-left is the source point that lands on window pixel (0, 0), found by
            // walking back from the focal point by its window offset divided by the zoom. Its size
            // is the window's size divided by the zoom.
            var shown = ImageOps.Resized(had, sourceX - focusX / zoom, sourceY - focusY / zoom,
                canvas.Width / zoom, canvas.Height / zoom, canvas.Width, canvas.Height);
            canvas.Image(shown, new Rect(0, 0, canvas.Width, canvas.Height), PaintingScale);
        }

        // A vignette over the whole window, darker toward the corners.
        var cx = (double)canvas.Width;
        var cy = (double)canvas.Height;
        for (var y = 0; y < canvas.Height; y++)
        {
            for (var x = 0; x < canvas.Width; x++)
            {
                var dx = (x - cx / 2) / (cx / 2);
                var dy = (y - cy / 2) / (cy / 2);
                // Nothing darkens inside dx² + dy² ≤ 0.3. At the middle of a side (dx = 1, dy = 0)
                // the blend is 0.7 / 1.5 ≈ 0.47, about 51 of 255. At a corner it clamps to 1,
                // giving the full 110.
                var vignette = Math.Clamp((dx * dx + dy * dy - 0.3) / 1.5, 0, 1);
                canvas.Blend(x, y, 0x000000, (int)(110 * vignette));
            }
        }
    }

    /// <summary>
    /// The settings panel over its shadow. It uses the `card-settings` art where there is one.
    /// Where there is not, it falls back to a flat shade with two frames and corner marks.
    /// </summary>
    static void DrawPanel(Canvas canvas, View v, Rect area)
    {
        CardShadow(canvas, area, v);
        if (Assets.Art("card-settings") is { } api)
        {
            Sliced(canvas, v, api, "card-settings", area);
            return;
        }
        Shade(canvas, area, PanelFill, HasPainting ? 150 : 244);
        canvas.Frame(area, Math.Max(1, v.Len(2)), GoldDim);
        canvas.Frame(area.Inset(Math.Max(2, v.Len(5))), Math.Max(1, v.Len(1)), 0x3C3226);
        Corners(canvas, area, v);
    }

    /// <summary>
    /// A mark at each corner of the panel's stand-in: two short framed bars meeting at the
    /// corner, with a gold square at the join.
    /// </summary>
    static void Corners(Canvas canvas, Rect area, View v)
    {
        var thick = Math.Max(2, v.Len(5));
        var length = v.Len(34);
        var inset = v.Len(2);
        foreach (var (right, bottom) in new[] { (false, false), (true, false), (false, true), (true, true) })
        {
            var x = right ? area.Right - inset - thick : area.X + inset;
            var y = bottom ? area.Bottom - inset - thick : area.Y + inset;
            Rect[] arms =
            [
                new(right ? x + thick - length : x, y, length, thick),
                new(x, bottom ? y + thick - length : y, thick, length)
            ];
            foreach (var arm in arms)
            {
                canvas.Fill(arm, 0x3A3229);
                canvas.Frame(arm, Math.Max(1, v.Len(1)), 0x0F0C09);
            }
            var core = Math.Max(2, v.Len(5));
            canvas.Fill(new Rect(x + (thick - core) / 2, y + (thick - core) / 2, core, core), Gold);
        }
    }

    /// <summary>
    /// A small plate. It uses the game's plate art, with its pressed or hover picture where
    /// there is one. Where there is no art, a flat gradient stands in.
    /// </summary>
    static void DrawSmallPlate(Canvas canvas, View v, Rect area, bool lit, bool down)
    {
        var artName = down && Assets.Art("plate-small-pressed") is not null ? "plate-small-pressed"
            : lit && Assets.Art("plate-small-hover") is not null ? "plate-small-hover" : "plate-small";
        if (Assets.Art(artName) is { } art)
        {
            Sliced(canvas, v, art, artName, area);
            return;
        }

        // The guard keeps a plate one pixel high from dividing by zero. Otherwise the mix runs
        // from 0 on the top row to 255 on the bottom one.
        canvas.Paint(area, (_, y) => Colours.Mix(lit ? (uint)0x5A5146 : 0x453F37,
            lit ? (uint)0x38312A : 0x2A2622, area.Height <= 1 ? 0 : 255 * y / (area.Height - 1)));
        canvas.Fill(new Rect(area.X, area.Y, area.Width, Math.Max(1, v.Len(1.0))), lit ? Gold : 0x7A6E5C);
        canvas.Frame(area, Math.Max(1, v.Len(1.0)), lit ? GoldDim : 0x120F0C);
        if (down)
        {
            Shade(canvas, area, 0, 70);
        }
    }

    /// <summary>
    /// A big plate: red for Play, stone otherwise. It uses the art where there is one, and a
    /// flat stand-in where there is not.
    /// </summary>
    static void DrawBigPlate(Canvas canvas, View v, Rect area, bool red)
    {
        var artName = red ? "plate-red" : "plate-stone";
        if (Assets.Art(artName) is { } art)
        {
            Sliced(canvas, v, art, artName, area);
            return;
        }

        var (top, bottom, border) = red
            ? (0x9A2A1Cu, 0x58120Bu, 0x2A0804u)
            : (0x5A5248u, 0x2E2924u, 0x100D0Au);
        canvas.Paint(area, (_, y) => Colours.Mix(top, bottom, area.Height <= 1 ? 0 : 255 * y / (area.Height - 1)));
        canvas.Frame(area, Math.Max(1, v.Len(2.0)), border);
        canvas.Frame(area.Inset(Math.Max(2, v.Len(4))), Math.Max(1, v.Len(1.0)), red ? Gold : GoldDim);
    }

    /// <summary>
    /// A plate's focus glow: a soft light fading out just past its edge, and a wash inside it.
    /// </summary>
    static void Glow(Canvas canvas, View v, Rect area, double strength)
    {
        var spread = Math.Max(4, v.Len(13));
        for (var y = Math.Max(0, area.Y - spread); y < Math.Min(canvas.Height, area.Bottom + spread); y++)
        {
            for (var x = Math.Max(0, area.X - spread); x < Math.Min(canvas.Width, area.Right + spread); x++)
            {
                // dx and dy are the distances outside the plate, 0 on the plate itself. The glow
                // falls off with the square of the remaining distance, from 235 × strength at the
                // edge to 0 at spread.
                var dx = Math.Max(Math.Max(area.X - x, x - (area.Right - 1)), 0);
                var dy = Math.Max(Math.Max(area.Y - y, y - (area.Bottom - 1)), 0);
                if (dx == 0 && dy == 0)
                {
                    continue;
                }

                var far = Math.Sqrt(dx * dx + dy * dy) / spread;
                if (far >= 1)
                {
                    continue;
                }

                canvas.Blend(x, y, GlowLight, (int)(235 * strength * (1 - far) * (1 - far)));
            }
        }

        Shade(canvas, area.Inset(Math.Max(2, v.Len(4))), LampLight, (int)(60 * strength));
    }

    /// <summary>
    /// The panel's shadow, thrown down and to the right by a few pixels and drawn only outside
    /// the panel.
    /// </summary>
    static void CardShadow(Canvas canvas, Rect area, View v)
    {
        var spread = Math.Max(2, v.Len(14));
        var drop = v.Len(6);
        for (var y = Math.Max(0, area.Y - spread + drop); y < Math.Min(canvas.Height, area.Bottom + spread + drop); y++)
        {
            for (var x = Math.Max(0, area.X - spread + drop); x < Math.Min(canvas.Width, area.Right + spread + drop); x++)
            {
                var dx = Math.Max(Math.Max(area.X + drop - x, x - (area.Right + drop - 1)), 0);
                var dy = Math.Max(Math.Max(area.Y + drop - y, y - (area.Bottom + drop - 1)), 0);
                var far = Math.Sqrt(dx * dx + dy * dy) / spread;
                // Pixels under the panel are skipped because the panel is translucent over the
                // painting and would show the shadow through it.
                var undercard = x >= area.X && x < area.Right && y >= area.Y && y < area.Bottom;
                if (far < 1 && !undercard)
                {
                    canvas.Blend(x, y, 0x000000, (int)(150 * (1 - far) * (1 - far)));
                }
            }
        }
    }

    /// <summary>
    /// Plate art over an area. It is three-sliced or nine-sliced by its slice sizes, or
    /// stretched when it has none.
    /// </summary>
    static void Sliced(Canvas canvas, View v, Image art, string name, Rect area)
    {
        var sizes = Assets.Slice(name);
        if (sizes is null)
        {
            ImageOps.Draw(canvas, art, area, 1);
            return;
        }

        var (caps, leftCap, fillBase, rightCap) = sizes.Value;
        if (leftCap == 0 && rightCap == 0)
        {
            ImageOps.ThreeSlice(canvas, art, area, caps, fillBase);
        }
        else
        {
            ImageOps.NineSlice(canvas, art, area, sizes.Value, v.Scale / 2);
        }
    }

    /// <summary>An icon from the game's art, or a drawn shape where the art is missing.</summary>
    static void Icon(Canvas canvas, string name, Rect area, uint ink)
    {
        if (Assets.Art(name) is { } art)
        {
            ImageOps.Draw(canvas, art, area, 1);
            return;
        }

        var cx = area.X + area.Width / 2;
        var cy = area.Y + area.Height / 2;
        var r = area.Width / 2;
        var thick = Math.Max(1, area.Width / 9);
        switch (name)
        {
            case "icon-files":
                canvas.Fill(new Rect(area.X, area.Y + area.Height / 4, area.Width / 2, thick * 2), ink);
                canvas.Frame(new Rect(area.X, area.Y + area.Height / 4 + thick, area.Width, area.Height * 2 / 3), thick, ink);
                break;
            case "icon-display":
                canvas.Frame(new Rect(area.X, area.Y + area.Height / 8, area.Width, area.Height * 5 / 8), thick, ink);
                canvas.Fill(new Rect(cx - r / 3, area.Bottom - area.Height / 8 - thick, r * 2 / 3, thick), ink);
                canvas.Fill(new Rect(cx - thick, area.Y + area.Height * 3 / 4, thick * 2, area.Height / 8), ink);
                break;
            case "icon-sound":
                var horn = Math.Max(2, r * 2 / 5);
                Disc(canvas, cx - r / 3, cy + r / 2, horn, ink);
                canvas.Fill(new Rect(cx - r / 3 + horn - thick, cy - r, thick, r * 3 / 2), ink);
                canvas.Fill(new Rect(cx - r / 3 + horn - thick, cy - r, r * 2 / 3, thick * 2), ink);
                break;
            case "icon-interface":
                canvas.Frame(new Rect(area.X, area.Y + area.Height / 8, area.Width, area.Height * 3 / 4), thick, ink);
                canvas.Fill(new Rect(area.X, area.Y + area.Height / 8, area.Width, thick * 3), ink);
                break;
            default:
                Diamond(canvas, cx, cy - r / 2, r / 2, ink);
                Diamond(canvas, cx, cy + r / 2, r / 2, ink);
                Diamond(canvas, cx - r / 2, cy, r / 2, ink);
                Diamond(canvas, cx + r / 2, cy, r / 2, ink);
                Disc(canvas, cx, cy, Math.Max(1, r / 4), ink);
                break;
            }
    }

    /// <summary>
    /// A divider rule with an ornament at its centre. It uses the game's art, or a drawn
    /// stand-in where the art is missing.
    /// </summary>
    static void Fleuron(Canvas canvas, View v, int cx, int cy, int halfWidth, uint ink)
    {
        if (Assets.Art("fleuron") is { } mark
            && Assets.Art("rule-left") is { } left
            && Assets.Art("rule-right") is { } right)
        {
            var markH = v.Len(26);
            var markW = (int)Math.Round(markH * (double)mark.Width / mark.Height);
            ImageOps.Draw(canvas, mark, new Rect(cx - markW / 2, cy - markH / 2, markW, markH), 1);

            var thickness = Math.Max(2, v.Len(7));
            var gap = markW / 2 + v.Len(4);
            // The rules are drawn only when each half reaches past the ornament's gap by more than
            // a rule's thickness.
            if (halfWidth > gap + thickness)
            {
                var end = left.Height * 3;
                ImageOps.ThreeSlice(canvas, left, new Rect(cx - halfWidth, cy - thickness / 2,
                    halfWidth - gap, thickness), 0, Math.Min(end, left.Width / 2));
                ImageOps.ThreeSlice(canvas, right, new Rect(cx + gap, cy - thickness / 2,
                    halfWidth - gap, thickness), Math.Min(end, right.Width / 2), 0);
            }
            return;
        }
        var gap2 = v.Len(26);
        var thick = Math.Max(1, v.Len(1.0));
        canvas.Fill(new Rect(cx - halfWidth, cy, halfWidth - gap2, thick), ink);
        canvas.Fill(new Rect(cx + gap2, cy, halfWidth - gap2, thick), ink);
        Diamond(canvas, cx - halfWidth, cy, v.Len(2.5), ink);
        Diamond(canvas, cx + halfWidth, cy, v.Len(2.5), ink);
        Diamond(canvas, cx, cy, v.Len(6), ink);
        Disc(canvas, cx - v.Len(14), cy, Math.Max(1, v.Len(2)), ink);
        Disc(canvas, cx + v.Len(14), cy, Math.Max(1, v.Len(2)), ink);
    }

    static void Diamond(Canvas canvas, int cx, int cy, int r, uint colour)
    {
        for (var d = -r; d <= r; d++)
        {
            var half = r - Math.Abs(d);
            canvas.Fill(new Rect(cx - half, cy + d, half * 2 + 1, 1), colour);
        }
    }

    static void Disc(Canvas canvas, int cx, int cy, int r, uint colour)
    {
        for (var d = -r; d <= r; d++)
        {
            // Each row's half-width follows the circle: for r = 5 and d = 3 it is √(25 − 9) = 4,
            // so the row is 9 px wide.
            var half = (int)Math.Round(Math.Sqrt(r * r - d * d));
            canvas.Fill(new Rect(cx - half, cy + d, half * 2 + 1, 1), colour);
        }
    }

    static void Shade(Canvas canvas, Rect area, uint colour, int alpha)
    {
        for (var y = Math.Max(0, area.Y); y < Math.Min(canvas.Height, area.Bottom); y++)
        {
            for (var x = Math.Max(0, area.X); x < Math.Min(canvas.Width, area.Right); x++)
            {
                canvas.Blend(x, y, colour, alpha);
            }
        }
    }

    static double Noise(double x, double y, int seed)
    {
        var cx = (int)Math.Floor(x);
        var cy = (int)Math.Floor(y);
        var fx = x - cx;
        var fy = y - cy;
        // A smoothstep, 3f² − 2f³, so the noise has no creases at cell edges. For example, f =
        // 0.25 becomes about 0.156.
        fx = fx * fx * (3 - (2 * fx));
        fy = fy * fy * (3 - (2 * fy));
        var top = Hash(cx, cy, seed) + (fx * (Hash(cx + 1, cy, seed) - Hash(cx, cy, seed)));
        var bottom = Hash(cx, cy + 1, seed)
            + (fx * (Hash(cx + 1, cy + 1, seed) - Hash(cx, cy + 1, seed)));
        return top + (fy * (bottom - top));
    }

    static double Hash(int x, int y, int seed)
    {
        // The int products wrap on overflow under C#'s default unchecked arithmetic. That wrap is
        // part of the mix.
        var value = (x * 374761393) + (y * 668265263) + (seed * 0x7FFFFFFF);
        var mixed = (value ^ (value >>> 13)) * 1274126177;
        // Only the low 24 bits are kept, scaled to 0–1.
        return ((mixed ^ (mixed >>> 16)) & 0xFFFFFF) / (double)0xFFFFFF;
    }

    /// <summary>
    /// Wraps text, then breaks any line that is still too wide, such as a long path, so that
    /// none of it is dropped.
    /// </summary>
    internal static List<string> WrapAll(TextFace face, string text, int width)
    {
        var lines = new List<string>();
        foreach (var line in face.Wrap(text, width))
        {
            var rest = line;
            // At least one character is always cut per pass, so the loop ends. A single character
            // wider than the width stays on a line of its own.
            while (face.Measure(rest.AsSpan()) > width && rest.Length > 1)
            {
                var fit = 1;
                for (; fit < rest.Length && face.Measure(rest.AsSpan(0, fit + 1)) <= width; fit++)
                {
                }

                // Cut after a path separator when there is one in the latter half of what fits.
                var cut = rest.AsSpan(0, fit).LastIndexOfAny('\\', '/');
                // For example, if 40 characters fit and the last separator is at 30, which is past
                // 40 / 2, the line ends after that separator at 31 characters. A separator at 12
                // is ignored, and the full 40 are taken.
                if (cut > fit / 2)
                {
                    fit = cut + 1;
                }

                lines.Add(rest[..fit]);
                rest = rest[fit..];
            }

            lines.Add(rest);
        }

        return lines;
    }

    /// <summary>
    /// Shortens text with an ellipsis so that it fits. With fromEnd, the start is cut, so a path
    /// keeps its end; otherwise the end is cut.
    /// </summary>
    internal static string Fit(TextFace face, string text, int width, bool fromEnd)
    {
        if (face.Measure(text.AsSpan()) <= width)
        {
            return text;
        }

        // The longest cut that fits is tried first. If not even one character fits with the
        // ellipsis, the ellipsis alone is returned.
        for (var cut = text.Length - 1; cut > 0; cut--)
        {
            var shown = fromEnd ? "…" + text[^cut..] : text[..cut] + "…";
            if (face.Measure(shown.AsSpan()) <= width)
            {
                return shown;
            }
        }

        return "…";
    }

    private readonly LauncherModel _model;
    private readonly LauncherContext _context;
    private readonly ILauncherSurface _surface;
    private List<(Rect Area, Kind Kind, int Index, Part Part)> _hotspots = [];
    private int _page;
    private (Kind Kind, int Index) _focus;
    private string _editText = "";
    private (Kind Kind, int Index, Part Part)? _pressed;
    private bool _editing;
    private bool _editFresh;
    private string? _message;
    private bool _messageIsProblem;
    private (Kind Kind, int Index, Part Part) _hover;

    /// <summary>
    /// Faces built from the game's fonts at the sizes drawn. Each is built once per size and
    /// then cached.
    /// </summary>
    private readonly Dictionary<(TrueTypeFont Font, int Size), TextFace> _faces = new();

    public LauncherScreen(LauncherModel model, LauncherContext context, ILauncherSurface surface)
    {
        _model = model;
        _context = context;
        _surface = surface;
        // The initial focus is Play when the game is already playable, so Enter starts it at once.
        _focus = model.CanPlay ? (Kind.Play, 0) : (Kind.Row, 0);
        // A problem wins over a notice when both are given.
        _message = context.Problem is { Length: > 0 } ? context.Problem
            : context.Notice is { Length: > 0 } ? context.Notice : null;
        _messageIsProblem = context.Problem is { Length: > 0 };
    }

    /// <summary>The open page's name.</summary>
    public string Page => LauncherModel.Pages[_page];

    /// <summary>True while a path is being typed.</summary>
    public bool Editing => _editing;

    /// <summary>The keyboard focus and its place.</summary>
    public (Kind Kind, int Index) Focus => _focus;

    /// <summary>The message on the notice line, if any.</summary>
    public string? Message => _message;

    /// <summary>Rows on the open page: the settings, or the window's own files rows.</summary>
    public int RowCount => RowCountOf(_page);

    /// <summary>The same, for a page by place rather than the open one.</summary>
    private static int RowCountOf(int page) =>
        LauncherModel.Pages[page] == LauncherModel.FilesPage ? 4 : LauncherModel.RowsOf(LauncherModel.Pages[page]).Count;

    /// <summary>The area a target was drawn in, by its kind, index and part.</summary>
    public Rect Area(Kind kind, int index = 0, Part part = Part.Body) =>
        _hotspots.First(h => h.Kind == kind && h.Index == index && h.Part == part).Area;

    /// <summary>Handles one input. It returns the choice made, if any.</summary>
    public LauncherChoice? Handle(LauncherInput input)
    {
        switch (input)
        {
            case CloseRequested:
                return LauncherChoice.Quit;
            case PathDropped dropped:
                Dropped(dropped.Path);
                return null;
            case PointerMoved moved:
                // Later hotspots are drawn over earlier ones, so LastOrDefault picks the topmost.
                // A row's arrow or Browse plate, added after its body, wins over the body. A miss
                // yields the default tuple, whose Kind is None.
                var hit = _hotspots.LastOrDefault(h => h.Area.Contains(moved.X, moved.Y));
                _hover = (hit.Kind, hit.Index, hit.Part);
                return null;
            case PointerPressed pressed:
                return Pressed(pressed.X, pressed.Y);
            case PointerReleased released:
                return Released(released.X, released.Y);
            case TextTyped typed when _editing:
                // The first text typed after the field opens replaces the path it was filled with.
                _editText = (_editFresh ? "" : _editText) + typed.Text;
                _editFresh = false;
                return null;
            case KeyPressed key when _editing:
                EditKey(key);
                return null;
            case KeyPressed key:
                return Key(key);
            default:
                return null;
        }
    }

    private LauncherChoice? Pressed(int x, int y)
    {
        var hit = _hotspots.LastOrDefault(h => h.Area.Contains(x, y));
        if (hit.Kind == Kind.None)
        {
            StopEditing(apply: true);
            return null;
        }

        // A click anywhere other than the body of the row being edited applies the typed path
        // first.
        if (_editing && (hit.Kind != Kind.Row || hit.Index != _focus.Index || hit.Part != Part.Body))
        {
            StopEditing(apply: true);
        }

        // Plates take the press, and their action runs on release over the same plate.
        var plate = hit.Kind is Kind.Play or Kind.Quit or Kind.Report || hit.Part == Part.Browse;
        // Only plates wait for release. Tabs and row arrows act on the press itself.
        if (plate)
        {
            _pressed = (hit.Kind, hit.Index, hit.Part);
            _focus = (hit.Kind, hit.Index);
            return null;
        }

        if (hit.Kind == Kind.Tab)
        {
            ShowPage(hit.Index);
            return null;
        }

        // A click landing on the field being edited leaves the caret's place alone.
        if (_editing && hit.Index == _focus.Index)
        {
            // Only a row body can reach this point. Misses, tabs and plates returned above, and a
            // click on another part of the row being edited ended the editing at the check above.
            return null;
        }

        _focus = (Kind.Row, hit.Index);
        // Arrows step the value as soon as they are pressed. A body click opens a folder row for
        // typing and steps any other row forward.
        return hit.Part switch
        {
            Part.Previous => Change(-1),
            Part.Next => Change(1),
            _ => IsFolderRow(hit.Index) ? Edit() : Change(1),
        };
    }

    /// <summary>
    /// Ends a press. The plate's action runs only if the pointer is still over the plate it was
    /// pressed on.
    /// </summary>
    private LauncherChoice? Released(int x, int y)
    {
        var pressed = _pressed;
        _pressed = null;
        var hit = _hotspots.LastOrDefault(h => h.Area.Contains(x, y));
        // _pressed is cleared whatever happens, so releasing away from the pressed plate cancels
        // its action.
        if (pressed is null || hit.Kind != pressed.Value.Kind || hit.Index != pressed.Value.Index || hit.Part != pressed.Value.Part)
        {
            return null;
        }

        return Activate(pressed.Value.Kind, pressed.Value.Index);
    }

    private LauncherChoice? Key(KeyPressed key)
    {
        switch (key.Key)
        {
            case LauncherKey.Up:
                MoveFocus(-1);
                break;
            case LauncherKey.Down:
                MoveFocus(1);
                break;
            case LauncherKey.Tab:
                // The page count is added before the modulo so that Shift+Tab from the first page
                // wraps to the last instead of going negative.
                ShowPage((_page + (key.Shift ? -1 : 1) + LauncherModel.Pages.Count) % LauncherModel.Pages.Count);
                break;
            // These guarded cases must stay before the unguarded Left/Right case. Otherwise arrows
            // on a row would move the focus instead of changing the value.
            case LauncherKey.Left when _focus.Kind == Kind.Row:
                return Change(-1);
            case LauncherKey.Right when _focus.Kind == Kind.Row:
                return Change(1);
            case LauncherKey.Left or LauncherKey.Right:
                MoveFocus(key.Key == LauncherKey.Left ? -1 : 1);
                break;
            case LauncherKey.Enter:
                return Activate(_focus.Kind, _focus.Index);
            case LauncherKey.Escape:
                return LauncherChoice.Quit;
            // Paste on a folder row opens the field and replaces its text with the clipboard. The
            // fresh state is dropped, so a following key edits the pasted path instead of wiping
            // it.
            case LauncherKey.Paste when _focus.Kind == Kind.Row && IsFolderRow(_focus.Index):
                Edit();
                _editText = CleanPath(_surface.Clipboard());
                _editFresh = false;
                break;
            default:
                break;
        }

        return null;
    }

    private LauncherChoice? Activate(Kind kind, int index)
    {
        // The message is cleared first, so Play and Quit leave none, and any Say below replaces
        // the old one.
        _message = null;
        switch (kind)
        {
            case Kind.Quit:
                return LauncherChoice.Quit;
            case Kind.Play when _model.CanPlay:
                return LauncherChoice.Play;
            case Kind.Play:
                // Play without a playable game opens the first page and explains why instead.
                ShowPage(0);
                Say("Choose the folder with your copy of Wizards & Warriors first.", problem: true);
                break;
            case Kind.Report when _context.ReportProblem is { } report:
                Say(report(), problem: false);
                break;
            case Kind.Row when IsFolderRow(index):
                Browse(index);
                break;
            case Kind.Row:
                return Change(1);
        }

        return null;
    }

    private LauncherChoice? Change(int step)
    {
        _message = null;
        var index = _focus.Index;
        if (Page == LauncherModel.FilesPage)
        {
            ChangeFolderRow(index, step);
            return null;
        }

        var row = LauncherModel.RowsOf(Page)[index];
        // A message shows only when the step is refused and the row is fixed from the command
        // line. A refused step on a row that is not fixed says nothing.
        if (!_model.Step(row, step) && _model.FixedBy(row.Label) is { } setting)
        {
            Say($"{row.Label} is set by {setting} on the command line: change it there.", problem: false);
        }

        return null;
    }

    private void ChangeFolderRow(int index, int step)
    {
        switch (index)
        {
            case 0:
                if (_model.FixedBy("Game folder") is { } gameSetting)
                {
                    Say($"The game folder is set by {gameSetting}: change it there.", problem: false);
                    break;
                }

                _model.CycleFoundFolder(step);
                break;
            case 1:
                if (_model.FixedBy("Saves folder") is { } saveSetting)
                {
                    Say($"The saves folder is set by {saveSetting}: change it there.", problem: false);
                    break;
                }

                // Either direction on the saves folder row clears it, so the default applies
                // again.
                _model.SetSaveFolder(null);
                break;
            case 2:
                if (_model.FixedBy("Saves kept") is { } keptSetting)
                {
                    Say($"The saves place is set by {keptSetting}: change it there.", problem: false);
                    break;
                }

                _model.ToggleSavesKept();
                break;
            default:
                Say("The settings file's place is set by --settings or WW_SETTINGS, not here.", problem: false);
                break;
        }
    }

    /// <summary>
    /// On the files page only rows 0 and 1 hold folders. Row 2 is where saves are kept, and row 3
    /// is the settings file.
    /// </summary>
    private bool IsFolderRow(int index) => Page == LauncherModel.FilesPage && index < 2;

    private void ShowPage(int page)
    {
        StopEditing(apply: true);
        _page = page;
        _focus = (Kind.Row, 0);
        _message = null;
    }

    private void MoveFocus(int step)
    {
        // The focus order is the page's rows, then Play, then Quit, then the report link where
        // reporting exists. It wraps at both ends.
        var order = Enumerable.Range(0, RowCount).Select(i => (Kind.Row, i))
            .Append((Kind.Play, 0)).Append((Kind.Quit, 0)).ToList();
        if (_context.ReportProblem is not null)
        {
            order.Add((Kind.Report, 0));
        }

        // A focus missing from the order counts as the first entry. From there a step of +1 lands
        // on the second.
        var at = Math.Max(0, order.IndexOf(_focus));
        _focus = order[(at + step + order.Count) % order.Count];
    }

    private void Say(string text, bool problem)
    {
        _message = text;
        _messageIsProblem = problem;
    }

    /// <summary>
    /// Opens the focused folder row's path for typing. It starts from the path on the row, or
    /// from empty when there is none.
    /// </summary>
    private LauncherChoice? Edit()
    {
        if (_model.FixedBy(_focus.Index == 0 ? "Game folder" : "Saves folder") is { } setting)
        {
            Say($"This folder is set by {setting}: change it there.", problem: false);
            return null;
        }

        _editing = true;
        // A fresh field holds the current path. The first typed character, Backspace or paste
        // wipes it instead of editing it.
        _editText = _focus.Index == 0 ? _model.GameFolder ?? "" : _model.SaveFolder ?? "";
        _editFresh = true;
        _surface.TextInput(true);
        return null;
    }

    private void Browse(int index)
    {
        _focus = (Kind.Row, index);
        if (_model.FixedBy(index == 0 ? "Game folder" : "Saves folder") is { } setting)
        {
            Say($"This folder is set by {setting}: change it there.", problem: false);
            return;
        }

        var start = index == 0 ? _model.GameFolder : _model.SaveFolderShown;
        var title = index == 0
            ? "Choose your Wizards & Warriors folder (the one with deep6.exe, or the GOG or Steam install folder)"
            : "Choose the folder for your saves";
        // With no folder picker on this surface, the row opens for typing instead.
        if (_surface.PickFolder is not { } pick)
        {
            Edit();
            Say("Type or paste (Ctrl+V) the folder, or drop it on this window.", problem: false);
            return;
        }

        string? chosen;
        try
        {
            // Null means the picker was dismissed, and nothing changes. NotSupportedException
            // falls back to typing, and any other exception propagates.
            chosen = pick(title, start ?? "");
        }
        catch (NotSupportedException failure)
        {
            Edit();
            Say(failure.Message + " Type or paste the folder, or drop it on this window.", problem: false);
            return;
        }

        if (chosen is not null)
        {
            SetFolder(index, chosen);
        }
    }

    private void Dropped(string path)
    {
        // A drop discards any half-typed path instead of applying it.
        StopEditing(apply: false);
        // A path dropped while the saves folder row has focus goes to the saves folder.
        var onSaves = Page == LauncherModel.FilesPage && _focus == (Kind.Row, 1);
        // The page is set directly, not through ShowPage, so the focus and the message are not
        // reset.
        _page = 0;
        SetFolder(onSaves ? 1 : 0, path);
    }

    /// <summary>Applies a chosen path to a folder row: a file counts as its folder.</summary>
    private void SetFolder(int index, string chosen)
    {
        // The folder is resolved before the lock check. A file path counts as the file's folder.
        var folder = FolderOf(chosen);
        if (_model.FixedBy(index == 0 ? "Game folder" : "Saves folder") is { } setting)
        {
            Say($"This folder is set by {setting}: change it there.", problem: false);
            return;
        }

        if (index == 1)
        {
            if (!_model.SetSaveFolder(folder))
            {
                Say("Saves are never kept in the game folder: choose another folder.", problem: true);
            }
        }
        else
        {
            _model.SetGameFolder(folder);
            if (!_model.CanPlay)
            {
                Say($"{folder} holds no Wizards & Warriors ({GameFolders.RequiredFiles[0]} and its data files).", problem: true);
            }
        }
    }

    private void StopEditing(bool apply)
    {
        if (!_editing)
        {
            return;
        }

        _editing = false;
        _surface.TextInput(false);
        if (apply)
        {
            // For example, a clipboard holding `  "C:\Games\WW"\r\n` keeps only the part before
            // the first \n. The blanks and \r are trimmed, then the quotes, leaving C:\Games\WW.
            // Null comes out as empty.
            var typed = CleanPath(_editText);
            if (typed is { Length: > 0 })
            {
                SetFolder(_focus.Index, typed);
            }
            else if (_focus.Index == 1)
            {
                // Emptying the save folder's field clears it: the default applies again.
                _model.SetSaveFolder(null);
            }
        }
    }

    private void EditKey(KeyPressed key)
    {
        switch (key.Key)
        {
            case LauncherKey.Enter or LauncherKey.Tab:
                StopEditing(apply: true);
                break;
            case LauncherKey.Escape:
                StopEditing(apply: false);
                break;
            case LauncherKey.Backspace:
                // The first key after the field opens clears the whole path it was filled with.
                if (_editText.Length > 0)
                {
                    // Backspace on an empty field does nothing, but it still ends the fresh state
                    // below.
                    _editText = _editFresh ? "" : _editText[..^1];
                }

                break;
            case LauncherKey.Paste:
                _editText = (_editFresh ? "" : _editText) + CleanPath(_surface.Clipboard());
                break;
            default:
                break;
        }

        // Any key ends the fresh state, even a key with no action.
        _editFresh = false;
    }

    /// <summary>
    /// A pasted or typed path, cleaned up. Only its first line is kept, trimmed of blanks and
    /// quotes.
    /// </summary>
    internal static string CleanPath(string? text) =>
        ((text ?? "").Split('\n')[0] is var first ? first.Trim().Trim('"') : "").Trim();

    /// <summary>The folder a chosen path stands for: itself, or its folder when it names a file.</summary>
    internal static string FolderOf(string path)
    {
        // For a file, its folder is used. A root, which has no parent, stays as given.
        var folder = File.Exists(path) ? Path.GetDirectoryName(path) ?? path : path;
        // A root keeps its separator, since C:\ would otherwise become C:. Any other path loses a
        // trailing one, so C:\Games\ becomes C:\Games.
        return Path.GetPathRoot(folder) == folder ? folder : Path.TrimEndingDirectorySeparator(folder);
    }

    /// <summary>
    /// The lines the notice box showed on the last draw.
    /// </summary>
    internal IReadOnlyList<string> NoticeLines => _noticeLines;
    private IReadOnlyList<string> _noticeLines = [];

    public void Render(Canvas canvas)
    {
        // The design is scaled to fit whole and centred. For example, 1920×1200 gives a scale of
        // min(1.5, 1.667) = 1.5 and offsets (0, 60), so bands 60 px high are left above and below.
        var s = Math.Min(canvas.Width / (double)DesignWidth, canvas.Height / (double)DesignHeight);
        var v = new View(s, (int)((canvas.Width - (DesignWidth * s)) / 2), (int)((canvas.Height - (DesignHeight * s)) / 2));
        // The backdrop is rebuilt only when the window size changes. Anything drawn into it is
        // frozen until then, and none of it records hotspots. The View built here matches the one
        // it was built with, because the size is the same.
        if (_backdrop is null || _backdrop.Width != canvas.Width || _backdrop.Height != canvas.Height)
        {
            _backdrop = new Canvas(canvas.Width, canvas.Height);
            DrawBackdrop(_backdrop, v);
        }

        _backdrop.Pixels.CopyTo(canvas.Pixels, 0);
        // Hotspots are rebuilt on every draw. Input is matched against the ones from the last
        // Render, so a click always acts on what was last shown.
        _hotspots = [];
        DrawTabs(canvas, v);
        DrawRows(canvas, v);
        DrawNotice(canvas, v);
        DrawButtons(canvas, v);
    }

    /// <summary>
    /// The window's resting art: the painting, the panel and the title. It is drawn once per
    /// window size and copied under each frame's own marks.
    /// </summary>
    private Canvas? _backdrop;

    private void DrawBackdrop(Canvas canvas, View v)
    {
        DrawPainting(canvas, v);
        DrawPanel(canvas, v, v.Rect(PanelBox.X, PanelBox.Y, PanelBox.Width, PanelBox.Height));
        var tag = Face(Assets.Italic, 22, v);
        // Over the painting, the version line sits on a dark plate so it reads on any part of it.
        var line = $"Enhanced – setup   v{_context.Version}";
        if (HasPainting)
        {
            var measured = tag.Measure(line.AsSpan());
            // The plate is centred on the painting's focal column, 18 design pixels wider than the
            // line on each side.
            var plate = new Rect(v.OffsetX + v.Len(FocusAtX) - measured / 2 - v.Len(18),
                v.OffsetY + v.Len(SubtitleY) - v.Len(2), measured + v.Len(36), tag.LineHeight + v.Len(4));
            Shade(canvas, plate, 0x000000, 150);
            tag.Draw(canvas, line.AsSpan(), plate.X + v.Len(18),
                v.OffsetY + v.Len(SubtitleY), Cream, Math.Max(1, v.Len(1)));
            return;
        }

        // Without the painting: the game's name, the version line and a divider.
        Face(Assets.Display, 54, v).Draw(canvas, "WIZARDS & WARRIORS".AsSpan(), v.OffsetX + v.Len(64), v.OffsetY + v.Len(14), Gold, Math.Max(1, v.Len(2)));
        tag.Draw(canvas, line.AsSpan(), v.OffsetX + v.Len(68), v.OffsetY + v.Len(86), Label, Math.Max(1, v.Len(1)));
        Fleuron(canvas, v, v.OffsetX + v.Len(FocusAtX), v.OffsetY + v.Len(118), v.Len(576), GoldDim);
    }

    /// <summary>One of the game's faces at a design size, scaled to this window (at least 6 px).</summary>
    private TextFace Face(TrueTypeFont font, double designSize, View v) =>
        FaceAt(font, Math.Max(6.0, Math.Round(designSize * v.Scale)));

    /// <summary>A face at a size in pixels, cached by tenths of a pixel.</summary>
    private TextFace FaceAt(TrueTypeFont font, double pixels)
    {
        // The size is keyed in tenths of a pixel. Face passes whole pixels, so its keys are
        // multiples of 10. For example, design size 21 at scale 0.25 is 5.25 px, rounded to 5 and
        // then raised to the 6 px floor.
        var key = (font, (int)Math.Round(pixels * 10));
        // For a face other than the text face, the recursive FaceAt call builds and caches the
        // text face at the same size first. The text face itself takes no fallback, so the
        // recursion stops there.
        if (!_faces.TryGetValue(key, out var face))
        {
            // Every face other than the text face takes the text face at its size as its fallback.
            face = _faces[key] = new TextFace(font, (float)pixels, font == Assets.Text ? null : FaceAt(Assets.Text, pixels));
        }

        return face;
    }

    /// <summary>
    /// A hotspot: something drawn that a click on it can land on.
    /// </summary>
    private Rect Hot(View v, double x, double y, double width, double height, Kind kind, int index, Part part)
    {
        var area = v.Rect(x, y, width, height);
        _hotspots.Add((area, kind, index, part));
        return area;
    }

    /// <summary>
    /// True when the pointer is over this target.
    /// </summary>
    private bool IsHover(Kind kind, int index, Part part) =>
        _hover.Kind == kind && _hover.Index == index && _hover.Part == part;

    private bool IsPressed(Kind kind, int index, Part part) =>
        _pressed is { } p && p.Kind == kind && p.Index == index && p.Part == part;

    private void DrawTabs(Canvas canvas, View v)
    {
        // For example, four pages give (1152 − 3 × 8) / 4 = 282 design pixels per tab, filling the
        // panel's width exactly.
        var tabWidth = (PanelBox.Width - (TabGap * (LauncherModel.Pages.Count - 1))) / LauncherModel.Pages.Count;
        var labelFace = Face(Assets.Display, 21, v);
        for (var i = 0; i < LauncherModel.Pages.Count; i++)
        {
            var x = PanelBox.X + (i * (tabWidth + TabGap));
            var tab = Hot(v, x, TabsY, tabWidth, TabHeight, Kind.Tab, i, Part.Body);
            var selected = i == _page;
            DrawSmallPlate(canvas, v, tab, selected || IsHover(Kind.Tab, i, Part.Body), IsPressed(Kind.Tab, i, Part.Body));
            var text = LauncherModel.Pages[i];
            var icon = v.Rect(x + 20, TabsY + 12, 22, 22);
            Icon(canvas, "icon-" + text.ToLowerInvariant(), icon, selected ? Gold : Label);
            var cw = tab.Width - v.Len(70);
            labelFace.Draw(
                canvas,
                text.AsSpan(),
                tab.X + v.Len(56) + ((cw - labelFace.Measure(text.AsSpan())) / 2),
                tab.Y + ((tab.Height - labelFace.LineHeight) / 2),
                selected ? Gold : Label, selected ? Math.Max(1, v.Len(1)) : 0);
        }
    }

    private void DrawRows(Canvas canvas, View v)
    {
        // A settings page with advanced rows gets a heading line before the first of them, and
        // its rows shrink so that every line fits.
        int y = RowsTop;
        // This is the index of the first advanced row. It is −1 on the files page or where there
        // is none.
        var gridded = Page == LauncherModel.FilesPage ? -1 : LauncherModel.RowsOf(Page).ToList()
            .FindIndex(row => row.Place == RowPlace.Advanced);
        var lines = RowCount + (gridded >= 0 ? 1 : 0);
        // 346 is the design height between RowsTop and RowsBottom (576 − 230). With 8 rows and a
        // heading, 9 lines give 346 / 9 = 38 each. With 5 lines the share is 69, capped at 52.
        var rowHeight = Page == LauncherModel.FilesPage ? SettingsRow : Math.Min(SettingsRow, 346 / Math.Max(1, lines));
        for (var i = 0; i < RowCount; i++)
        {
            if (i == gridded)
            {
                DrawHeading(canvas, v, AdvancedHeading, y, rowHeight - 4);
                y += rowHeight;
            }

            // The first three files rows are tall. 230 + 3 × 92 + 52 = 558 fits above RowsBottom
            // (576).
            var filesRow = Page == LauncherModel.FilesPage && i < 3;
            var height = filesRow ? TallRow : rowHeight;
            var focused = _focus == (Kind.Row, i);
            // The 4 px taken off each row leaves a gap between rows.
            var area = Hot(v, RowLeft, y, RowWidth, height - 4, Kind.Row, i, Part.Body);
            Shade(canvas, area, focused ? FocusFill : IsHover(Kind.Row, i, Part.Body) ? HoverFill : RowFill,
                HasPainting ? (focused ? 215 : 150) : 255);
            if (focused)
            {
                canvas.Frame(area, Math.Max(1, v.Len(1.5)), Gold);
            }

            if (Page == LauncherModel.FilesPage)
            {
                DrawFileRow(canvas, v, i, y, height - 4);
            }
            else
            {
                DrawSettingRow(canvas, v, LauncherModel.RowsOf(Page)[i], i, y, height - 4);
            }

            y += height;
        }
    }

    private void DrawHeading(Canvas canvas, View v, string text, int y, int height)
    {
        var face = Face(Assets.Display, 20, v);
        // Gold letters with a thin rule running out behind them.
        var centreY = y + (height / 2.0);
        WriteAt(canvas, v, face, text, LabelX, centreY, Gold);
        // The measured width is in window pixels and is divided by the scale to get back to design
        // pixels.
        var ruleStart = LabelX + (face.Measure(text.AsSpan()) / v.Scale) + 16;
        canvas.Fill(v.Rect(ruleStart, centreY, ValueRight - ruleStart, Math.Max(1.0, 1.5)), GoldDim);
    }

    private static void WriteAt(Canvas canvas, View v, TextFace face, string text, double x, double centreY, uint colour) =>
        face.Draw(canvas, text.AsSpan(), v.OffsetX + v.Len(x), v.OffsetY + v.Len(centreY) - (face.LineHeight / 2), colour);

    private void DrawSettingRow(Canvas canvas, View v, SettingRow row, int index, int y, int height)
    {
        var labelFace = Face(Assets.Strong, 25, v);
        var small = Face(Assets.Strong, 25, v);
        var centreY = y + (height / 2.0);
        WriteAt(canvas, v, labelFace, row.Label, LabelX, centreY, Cream);
        // An asterisk marks a setting that takes effect after a restart, as the keys line
        // explains.
        if (row.Restart)
        {
            WriteAt(canvas, v, labelFace, "*", LabelX + (labelFace.Measure(row.Label.AsSpan()) / v.Scale) + 6, centreY, Grey);
        }

        var locked = _model.FixedBy(row.Label);
        var shown = row.Value(_model.Settings);
        if (locked is not null)
        {
            WriteAt(canvas, v, small, shown + "  (set by " + locked + ")", ValueX, centreY, Grey);
            return;
        }

        ValueWithArrows(canvas, v, index, y, height, shown, Gold);
    }

    /// <summary>
    /// A setting's value centred between arrow plates at either end of the value column.
    /// </summary>
    private void ValueWithArrows(Canvas canvas, View v, int index, int y, int height, string shown, uint colour)
    {
        var plateSize = 40;
        var plateY = y + ((height - plateSize) / 2.0);
        var previous = Hot(v, ValueX, plateY, 48, plateSize, Kind.Row, index, Part.Previous);
        var next = Hot(v, ValueRight - 48, plateY, 48, plateSize, Kind.Row, index, Part.Next);
        Plate(canvas, v, previous, "‹", Part.Previous, index);
        Plate(canvas, v, next, "›", Part.Next, index);

        var shownFace = Face(Assets.Strong, 25, v);
        // The value is centred in the space between the two 48 px plates: 1188 − 48 − 468 = 672
        // design pixels.
        var between = next.X - previous.Right;
        shownFace.Draw(canvas, shown.AsSpan(), previous.Right + ((between - shownFace.Measure(shown.AsSpan())) / 2),
            v.OffsetY + v.Len(y + (height / 2.0)) - (shownFace.LineHeight / 2), colour);
    }

    private void Plate(Canvas canvas, View v, Rect area, string text, Part part, int index)
    {
        DrawSmallPlate(canvas, v, area, IsHover(Kind.Row, index, part), IsPressed(Kind.Row, index, part));
        var glyph = Face(Assets.Strong, 24, v);
        var fitted = Fit(glyph, text, area.Width - v.Len(8), fromEnd: false);
        glyph.Draw(canvas, fitted.AsSpan(), area.X + ((area.Width - glyph.Measure(fitted.AsSpan())) / 2) + (IsPressed(Kind.Row, index, part) ? Math.Max(1, v.Len(1)) : 0),
            area.Y + ((area.Height - glyph.LineHeight) / 2) + (IsPressed(Kind.Row, index, part) ? Math.Max(1, v.Len(1)) : 0), Cream);
    }

    private void DrawFileRow(Canvas canvas, View v, int index, int y, int height)
    {
        switch (index)
        {
            case 0:
                DrawFolder(canvas, v, "Game folder", 0, y, height, _model.GameFolder ?? "(not set)", GameFolderStatus(), _model.CanPlay ? Green : PaleRed);
                break;
            case 1:
                // With no saves folder chosen, the folder in use is shown and marked as the
                // default.
                var saves = _model.SaveFolder is null ? _model.SaveFolderShown + "  (default)" : _model.SaveFolder;
                DrawFolder(canvas, v, "Saves folder", 1, y, height, saves, "Your saves go here.", Grey);
                break;
            case 2:
                DrawSavesKept(canvas, v, y, height);
                break;
            default:
                var centreY = y + (height / 2.0);
                var labelFace = Face(Assets.Strong, 25, v);
                WriteAt(canvas, v, labelFace, "Settings file", LabelX, centreY, Cream);
                var pathFace = Face(Assets.Text, 22, v);
                pathFace.Draw(canvas, Fit(pathFace, _context.SettingsFile, v.Len(ValueRight - ValueX), fromEnd: true).AsSpan(), v.OffsetX + v.Len(ValueX), v.OffsetY + v.Len(centreY) - (pathFace.LineHeight / 2), Grey);
                break;
        }
    }

    /// <summary>
    /// Where saves are kept. It is either beside the program, or in the game's own folder,
    /// where the original game uses the same saves.
    /// </summary>
    private void DrawSavesKept(Canvas canvas, View v, int y, int height)
    {
        var labelFace = Face(Assets.Strong, 25, v);
        var small = Face(Assets.Italic, 21, v);
        WriteAt(canvas, v, labelFace, "Saves kept", LabelX, y + 28, Cream);
        var locked = _model.FixedBy("Saves kept");
        var shown = _model.SavesInGameFolder ? "in the game folder" : "beside the program";
        string explanation;
        if (locked is not null)
        {
            WriteAt(canvas, v, labelFace, shown + "  (set by " + locked + ")", ValueX, y + 28, Grey);
            explanation = "Set by " + locked + ": change it there.";
        }
        else
        {
            // A height of 56 keeps the arrows in the row's upper part, above the hint line at y +
            // 56.
            ValueWithArrows(canvas, v, 2, y, 56, shown, Gold);
            explanation = !_model.SavesInGameFolder
                ? BesideProgramHint
                : _model.InGameSavesUnavailable
                    ? GameFolderNotWritableHint
                    : SharedWithOriginalHint;
        }

        small.Draw(canvas, Fit(small, explanation, v.Len(ValueRight - ValueX), fromEnd: false).AsSpan(), v.OffsetX + v.Len(ValueX), v.OffsetY + v.Len(y + 56), Grey);
    }

    internal const string GameFolderNotWritableHint = "Game folder is read-only: saves stay by the program.";
    internal const string SharedWithOriginalHint = "In the original's save folder: both games use it.";
    internal const string BesideProgramHint = "Saves go to the saves folder next to this program.";
    internal const string NoGameFoundHint = "Not found: Browse, type or drop the folder here.";
    internal const string NoGameInFolderHint = "No game here (needs deep6.exe and the data files).";
    internal const string GogFolderGoneHint = "GOG's folder is gone: Browse to where the game is now.";

    private string GameFolderStatus()
    {
        // Without a playable game, a chosen folder means it holds no game. With no folder, GOG
        // listing a folder that is gone is reported before the plain not-found hint.
        if (!_model.CanPlay)
        {
            if (_model.GameFolder != null)
            {
                return NoGameInFolderHint;
            }

            return GogGone() != null ? GogFolderGoneHint : NoGameFoundHint;
        }

        // With no source, the status says whether the folder checked is the folder set, or names
        // the one it uses.
        if (_model.GameFolderSource == null)
        {
            return 
                 _model.GameFolderChecked == _model.GameFolder ? "A game folder." 
                    : "Uses " + _model.GameFolderChecked + ".";
        }
        return "Found: " + _model.GameFolderSource + ".";
    }

    /// <summary>The location GOG still lists for the game when it is no longer there.</summary>
    private string? GogGone() => _context.GogListedGone?.Invoke();

    /// <summary>The notice shown when GOG's listed location for the game is gone.</summary>
    internal static string GogGoneLine(string folder) =>
        $"GOG lists the game at {folder}, which is no longer there: Browse to where it is now.";

    private void DrawFolder(Canvas canvas, View v, string label, int index, int y, int height,
        string value, string status, uint statusColour)
    {
        WriteAt(canvas, v, Face(Assets.Strong, 25, v), label, LabelX, y + 28, Cream);
        var locked = _model.FixedBy(label);
        // Only the row whose index has the focus shows the field being typed in.
        var editing = _editing && _focus.Index == index;
        // The field spans the value column when locked. Otherwise it leaves room for Browse, and
        // for the ‹ › plates too when several game folders were found.
        var fieldWidth = locked is not null ? ValueRight - ValueX
            : index == 0 && _model.Found.Count > 1 ? 520 : 616;
        // Unlocked, 616 ends at 1036, short of Browse at 1060, and 520 ends at 940, short of the ‹
        // plate at 950. Locked, the field spans to ValueRight.
        var field = v.Rect(ValueX, y + 6, fieldWidth, 44);
        canvas.Fill(field, FieldFill);
        canvas.Frame(field, Math.Max(1, v.Len(editing ? 2 : 1)), editing ? Gold : GoldDim);
        var pathFace = Face(Assets.Text, 24, v);
        var shown = editing ? Fit(pathFace, _editText + "_", field.Width - v.Len(20), fromEnd: true)
            : Fit(pathFace, value, field.Width - v.Len(20), fromEnd: true);
        pathFace.Draw(canvas, shown.AsSpan(), field.X + v.Len(10), field.Y + ((field.Height - pathFace.LineHeight) / 2),
            editing ? Gold : locked is null ? Cream : Grey);
        if (locked is null)
        {
            if (index == 0 && _model.Found.Count > 1)
            {
                Plate(canvas, v, Hot(v, 950, y + 8, 44, 40, Kind.Row, index, Part.Previous), "‹", Part.Previous, index);
                Plate(canvas, v, Hot(v, 998, y + 8, 44, 40, Kind.Row, index, Part.Next), "›", Part.Next, index);
            }

            Plate(canvas, v, Hot(v, 1060, y + 8, 128, 40, Kind.Row, index, Part.Browse), "Browse…", Part.Browse, index);
        }

        var small = Face(Assets.Italic, 21, v);
        var hint = locked is null ? status : "Set by " + locked + ": change it there.";
        small.Draw(canvas, Fit(small, hint, v.Len(ValueRight - ValueX), fromEnd: false).AsSpan(), v.OffsetX + v.Len(ValueX + 4), v.OffsetY + v.Len(y + 56),
            locked is null ? statusColour : Grey);
    }

    /// <summary>
    /// The note shown when nothing else is: the first-run and not-found explanations.
    /// </summary>
    private string? ReasonLine()
    {
        if (!_model.CanPlay && GogGone() is { } folder)
        {
            return GogGoneLine(folder);
        }

        return _context.Reason switch
        {
            LauncherReason.FirstRun when _model.CanPlay => "Welcome. Check the folders, then press Play. Hold Shift at the start, or run with --setup, to come back here.",
            LauncherReason.FirstRun or LauncherReason.GameNotFound => "Wizards & Warriors was not found. Browse to your Wizards & Warriors folder (the one with deep6.exe).",
            _ => null,
        };
    }

    /// <summary>
    /// On a settings page, the help of the row under the pointer, or else of the focused row.
    /// </summary>
    internal string? RowHelp()
    {
        if (Page == LauncherModel.FilesPage)
        {
            return null;
        }

        var rows = LauncherModel.RowsOf(Page);
        // Hover wins over focus. The index is range-checked because the hover is left over from
        // the last pointer move, and it may point past the rows of a page opened since by
        // keyboard.
        var index = _hover.Kind == Kind.Row ? _hover.Index : _focus.Kind == Kind.Row ? _focus.Index : -1;
        return index < 0 || index >= rows.Count || rows[index].Help.Length == 0 ? null : rows[index].Help;
    }

    private void DrawNotice(Canvas canvas, View v)
    {
        _noticeLines = [];
        // A row's own help shows when there is no message.
        var help = _message is null ? RowHelp() : null;
        // A message comes first, then a row's help, then the reason line.
        var text = _message ?? help ?? ReasonLine();
        if (text is null)
        {
            return;
        }

        // Help text, and a message that is not a problem, read cream. A problem message reads pale
        // red. The reason line, shown when there is neither, reads pale red while the game cannot
        // be played and in the key colour otherwise.
        var colour = help is null && (_message is null || _messageIsProblem)
            ? (!_model.CanPlay || _message is not null ? PaleRed : Label)
            : Cream;
        var face = Face(Assets.Italic, 21, v);
        var box = v.Rect(NoticeBox.X, NoticeBox.Y, NoticeBox.Width, NoticeBox.Height);
        var padding = v.Len(14);

        var lines = WrapAll(face, text, box.Width - (padding * 2));
        // At most two lines fit the box. Everything after the first line is joined and cut with an
        // ellipsis onto the second.
        if (lines.Count > 2)
        {
            lines = [lines[0], Fit(face, string.Join(" ", lines.Skip(1)), box.Width - (padding * 2), fromEnd: false)];
        }

        // A dark framed box behind the text, so it reads over the painting.
        Shade(canvas, box, 0x0E0C0A, 225);
        canvas.Frame(box, Math.Max(1, v.Len(1)), GoldDim);
        // The lines are centred as a block in the box's height.
        var lineTop = box.Y + ((box.Height - (lines.Count * face.LineHeight)) / 2);
        for (var i = 0; i < lines.Count; i++)
        {
            face.Draw(canvas, lines[i].AsSpan(), box.X + padding, lineTop + (i * face.LineHeight), colour);
        }

        _noticeLines = lines;
    }

    private void DrawButtons(Canvas canvas, View v)
    {
        // The keys line, the report link, and the Quit and Play plates.
        Face(Assets.Italic, 19, v).Draw(
            canvas,
            "Tab: page   Up/Down: row   Left/Right: change   Esc: quit   * after restart".AsSpan(),
            v.OffsetX + v.Len(66), v.OffsetY + v.Len(682), Label, Math.Max(1, v.Len(1)));
        DrawReportLink(canvas, v);

        Button(canvas, v, Hot(v, QuitBox.X, QuitBox.Y, QuitBox.Width, QuitBox.Height, Kind.Quit, 0, Part.Body),
            "Save and quit", Kind.Quit, enabled: true);
        Button(canvas, v, Hot(v, PlayBox.X, PlayBox.Y, PlayBox.Width, PlayBox.Height, Kind.Play, 0, Part.Body),
            "Play", Kind.Play, _model.CanPlay);
    }

    /// <summary>
    /// The problem report link above the buttons. It shows whenever reporting is available, not
    /// only after something has gone wrong.
    /// </summary>
    private void DrawReportLink(Canvas canvas, View v)
    {
        if (_context.ReportProblem is null)
        {
            return;
        }

        var face = Face(Assets.Italic, 19, v);
        var first = "Something broken? ";
        var second = "make a problem report";
        var link = Hot(v, ReportLink.X, ReportLink.Y, ReportLink.Width, ReportLink.Height, Kind.Report, 0, Part.Body);
        // The link lights up for keyboard focus too, not only for hover.
        var lit = IsHover(Kind.Report, 0, Part.Body) || _focus.Kind == Kind.Report;
        face.Draw(canvas, first.AsSpan(), link.X, link.Y, Label, Math.Max(1, v.Len(1)));
        var start = link.X + face.Measure(first.AsSpan());
        face.Draw(canvas, second.AsSpan(), start, link.Y, lit ? Cream : Gold, Math.Max(1, v.Len(1)));
        Shade(canvas, new Rect(start, link.Y + face.LineHeight - Math.Max(1, v.Len(2)),
            face.Measure(second.AsSpan()), Math.Max(1, v.Len(1))), lit ? Cream : Gold, 255);
    }

    private void Button(Canvas canvas, View v, Rect area, string text, Kind kind, bool enabled)
    {
        // Play and Quit each have a single plate, so matching on kind alone is enough.
        var pressed = _pressed is { } p && p.Kind == kind;
        var hover = _hover.Kind == kind;
        var red = kind == Kind.Play;
        DrawBigPlate(canvas, v, area, red);
        // A disabled plate never glows. Hover glows at full strength, and keyboard focus at half.
        if (enabled && (hover || _focus.Kind == kind))
        {
            Glow(canvas, v, area, hover ? 1.0 : 0.5);
        }

        if (pressed)
        {
            // The pressed step: the plate darkens and its title moves in a little.
            Shade(canvas, area.Inset(Math.Max(1, v.Len(2))), 0x000000, 60);
        }
        var face = Face(red ? Assets.Display : Assets.Strong, red ? 28 : 22, v);
        var step = pressed ? Math.Max(1, v.Len(1)) : 0;
        var x = area.X + ((area.Width - face.Measure(text.AsSpan())) / 2) + step;
        var textY = area.Y + ((area.Height - face.LineHeight) / 2) + step;
        // A disabled plate's title reads grey.
        face.Draw(canvas, text.AsSpan(), x, textY,
            !enabled ? Grey : red ? Cream : Cream, red ? Math.Max(1, v.Len(1.5)) : 0);
        if (red)
        {
            // Diamonds either side of the red plate's title.
            var badge = v.Len(5);
            Diamond(canvas, x - v.Len(22), area.Y + (area.Height / 2), badge, enabled ? Gold : GoldDim);
            Diamond(canvas, x + face.Measure(text.AsSpan()) + v.Len(22), area.Y + (area.Height / 2),
                badge, enabled ? Gold : GoldDim);
        }
    }

    /// <summary>
    /// The design mapped onto a window: a scale, and the offset that centres the design.
    /// Coordinates are design pixels, drawn at the window's scale.
    /// </summary>
    private readonly record struct View(double Scale, int OffsetX, int OffsetY)
    {
        /// <summary>Design pixels to window pixels.</summary>
        public int Len(double length) => (int)Math.Round(length * Scale);

        /// <summary>A design rectangle in window pixels.</summary>
        public Rect Rect(double x, double y, double width, double height) =>
            new(OffsetX + Len(x), OffsetY + Len(y), Len(width), Len(height));
    }
}
