using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// The read-outs that follow the pointer: the info bar text of whatever it rests on, the
/// screen's help text, the item box an element opens, the target and roster plates and the
/// tooltip. The writings come from the screen's own text preferences.
/// </summary>
internal sealed class SkinHover
{
    private SkinPictures _pictures;
    private SkinWriter _writer;

    /// <summary>The item box painter, built the first time a box is drawn.</summary>
    private ItemBoxPainter? _boxes;

    /// <summary>The key the open item box is painted under.</summary>
    private const string OpenBox = "itembox";

    /// <summary>The suffixes of an element's box, name and page preferences.</summary>
    private const string BoxSuffix = ".box.name", NameSuffix = ".name", PageSuffix = ".page";

    /// <summary>The suffixes of an element's tooltip, info bar and help writings.</summary>
    private const string TagSuffix = ".tag", HoverSuffix = ".hover", HelpSuffix = ".help";

    /// <summary>The screen-wide keys read when no element under the pointer has its own writing.</summary>
    private const string InfoBarValue = "infobar", HelpValue = "help";

    /// <summary>The rows added to the font's cap height when sizing the tooltip, and the room kept around its words.</summary>
    private const int TipCapStep = 1, TipRoom = 2;

    public SkinHover(SkinPictures pictures, SkinWriter writer)
    {
        _pictures = pictures;
        _writer = writer;
        _clock = Stopwatch.StartNew();
        _tipFor = "";
    }

    /// <summary>The key of the pointer's words: the topmost element under the pointer whose writing for the suffix holds text, else the fallback key if it holds text, else null.</summary>
    private static string? Pointed(IReadOnlyList<SkinElement> elements, (int x, int y) at, QUAVIRA.Runner.Walk.PanelValues values, string suffix, string fallback)
    {
        // A negative x means there is no pointer, so no element is tried and only the fallback key
        // counts.
        for (int i = elements.Count - 1; i >= 0 && at.x >= 0; i--)
        {
            SkinElement candidate = elements[i];
            if (candidate.Holds(at) && values.Text(candidate.Key + suffix).Length > 0) return candidate.Key + suffix;
        }
        return values.Text(fallback).Length > 0 ? fallback : null;
    }

    /// <summary>Draws the screen's info bar and help text from what the pointer rests on, and the item box an element under it names.</summary>
    public void Lines(ICanvas canvas, UiPlacement place, ScreenSkin skin, IReadOnlyList<SkinElement> elements, (int x, int y) at, QUAVIRA.Runner.Walk.PanelValues values)
    {
        if (skin.InfoBar is { } info)
        {
            if (Pointed(elements, at, values, HoverSuffix, InfoBarValue) is { } which)
                _writer.Text(canvas, place, info.Text, values.Text(which), new(info.X, info.Y, info.X + info.Width - 1, info.Y + info.Height - 1), false);
        }

        if (skin.TextWindow is { } help)
        {
            if (Pointed(elements, at, values, HelpSuffix, HelpValue) is { } which) _writer.TextWindow(canvas, place, help, values.Text(which));
        }

        if (skin.ItemBox is { } box && Pointed(elements, at, values, BoxSuffix, "") is { } opening && opening.Length > 0)
            (_boxes ??= new(_pictures, _writer)).Paint(canvas, place, box, values, opening[..^NameSuffix.Length]);
    }

    /// <summary>Draws the roster plate, then the target plate beneath the pointer: the target's name, its bar and its state.</summary>
    public void Target(ICanvas canvas, UiPlacement place, ScreenSkin skin, QUAVIRA.Runner.Walk.PanelValues values, (int x, int y) at)
    {
        // The roster plate is drawn first, so the target plate lies over it where they meet.
        Roster(canvas, place, skin, values, at);
        if (skin.Target is not { } target || at.x < 0) return;
        string name = values.Text("target.name");
        if (name is not { Length: > 0 }) return;
        var font = _pictures.Font(target.Text.Font);
        int width = _writer.Measure(font, name, 0f);
        int height = font?.Height ?? 7;
        // The Max keeps the upper bound at or above 108, because Clamp throws when its bounds
        // cross. A plate wider than 424 pixels, such as one 500 wide, starts at 108.
        int left = System.Math.Clamp(at.x - width / 2, 108, System.Math.Max(108, 532 - width));
        // The upper bound leaves room below for the name, the bar and the state line. With the
        // fallback height of 7 it is 338.
        int top = System.Math.Clamp(at.y + 20, 4, 370 - height - 18 - height);
        (int, int, int, int) area = (left, top, left + width, top + height);
        TextStyle style = target.Text with { Align = "Left", X = 0, Y = 0 };
        if (target.Shadow.Length > 0) _writer.Text(canvas, place, style with { Colour = target.Shadow }, name, area, font?.Shadow is not null);
        _writer.Text(canvas, place, style, name, area, false);
        // If either number fails to parse, the bar and the state line are both skipped.
        if (!int.TryParse(values.Text("target.width"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int barWidth)
            || !int.TryParse(values.Text("target.filled"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int filled)) return;
        // Any other value, including none, takes the high colour.
        string colour = values.Text("target.third") switch
        {
            "low" => target.Low,
            "middle" => target.Middle,
            _ => target.High,
        };
        var ink = Colours.Of(colour);
        int barLeft = left + width / 2 - barWidth / 2;
        // The edge takes five rows and reaches one pixel past the bar on each side. The fill
        // covers the three rows inside it.
        SkinPainter.Fill(canvas, place, barLeft - 1, top + 12, barLeft + barWidth, top + 12 + 5 - 1, Colours.Of(target.Edge));
        // Nothing is filled at zero, which keeps the rectangle from inverting.
        if (filled > 0) SkinPainter.Fill(canvas, place, barLeft, top + 12 + 1, barLeft + filled - 1, top + 12 + 3, ink);
        string state = values.Text("target.state");
        if (state is { Length: > 0 })
        {
            int stateWidth = _writer.Measure(font, state, 0f);
            int stateLeft = left + width / 2 - stateWidth / 2;
            _writer.Text(canvas, place, style with { Colour = colour }, state, (stateLeft, top + 18, stateLeft + stateWidth, top + 18 + height), false);
        }
    }

    /// <summary>Draws the roster plate beneath the pointer in the right-hand column: the name, its bar, its state and a hint line.</summary>
    public void Roster(ICanvas canvas, UiPlacement place, ScreenSkin skin, QUAVIRA.Runner.Walk.PanelValues values, (int x, int y) at)
    {
        if (skin.Target is not { } target || at.x < 0) return;
        string name = values.Text("roster.name");
        if (name is not { Length: > 0 }) return;
        var font = _pictures.Font(target.Text.Font);
        int height = font?.Height ?? 7;
        TextStyle style = target.Text with { Align = "Left", X = 0, Y = 0 };

        int Width(string text) => _writer.Measure(font, text, 0f);

        int LineLeft(int width)
        {
            int left = System.Math.Max(at.x - width / 2, 542);
            return left + width < 638 ? left : 638 - width;
        }

        void Line(string text, int lineTop, string colour)
        {
            int width = Width(text);
            int left = LineLeft(width);
            (int, int, int, int) area = (left, lineTop, left + width, lineTop + height);
            if (target.Shadow.Length > 0) _writer.Text(canvas, place, style with { Colour = target.Shadow }, text, area, font?.Shadow is not null);
            _writer.Text(canvas, place, style with { Colour = colour }, text, area, false);
        }

        string hint = values.Text("roster.hint");
        int first = at.y + 22;
        // The span is the height of the whole block: 23 rows for the name, bar and state, and 32
        // rows when a hint line follows at row 24.
        int span = hint.Length > 0 ? 32 : 23;
        // The block's top stays between 4 and 478 minus its span. At y 450 with no hint, the top
        // is 455 rather than 472.
        first = first < 4 ? 4 : first + span >= 478 ? 478 - span : first;
        Line(name, first, target.Text.Colour);
        if (int.TryParse(values.Text("roster.width"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int barWidth)
            && int.TryParse(values.Text("roster.filled"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int filled))
        {
            string colour = values.Text("roster.third") switch
            {
                "low" => target.Low,
                "middle" => target.Middle,
                _ => target.High,
            };
            var ink = Colours.Of(colour);
            // The edge is two pixels wider than the bar, so the edge is placed as a line and the
            // bar starts one pixel inside it.
            int barLeft = LineLeft(barWidth + 2) + 1;
            SkinPainter.Fill(canvas, place, barLeft - 1, first + 10, barLeft + barWidth, first + 10 + 5 - 1, Colours.Of(target.Edge));
            if (filled > 0) SkinPainter.Fill(canvas, place, barLeft, first + 10 + 1, barLeft + filled - 1, first + 10 + 3, ink);
        }
        string state = values.Text("roster.state");
        if (state is { Length: > 0 }) Line(state, first + 15, target.Text.Colour);
        if (hint.Length > 0) Line(hint, first + 24, values.Text("roster.hint.colour") == "low" ? target.Low : target.Text.Colour);
    }

    /// <summary>The screen's item box if <c>itembox.name</c> or <c>itembox.page</c> holds text, else null.</summary>
    public static ItemBoxSkin? Open(ScreenSkin skin, QUAVIRA.Runner.Walk.PanelValues values) =>
        values.Text("itembox.name").Length > 0 || values.Text("itembox.page").Length > 0 ? skin.ItemBox : null;

    /// <summary>Whether an element is a button that opens or turns a page of the item box.</summary>
    public static bool OnOpenBox(SkinElement e) => e.Command is "BookElement" or "DivideControl" or "TextPageTurn" && e.Kind == "Button";

    /// <summary>Draws the open box: its page if <c>itembox.page</c> holds text, else the box itself.</summary>
    public void PaintOpen(ICanvas canvas, UiPlacement place, ItemBoxSkin box, QUAVIRA.Runner.Walk.PanelValues values)
    {
        // The painter is shared with Lines and built by whichever of the two draws first.
        _boxes ??= new(_pictures, _writer);
        if (values.Text("itembox.page").Length > 0) _boxes.PaintPage(canvas, place, box, values, "itembox.page");
        else _boxes.Paint(canvas, place, box, values, OpenBox);
    }

    private readonly Stopwatch _clock;
    private string _tipFor;
    private long _tipSince;

    /// <summary>The tooltip drawn by the last call (its words and rectangle), if any.</summary>
    public (string words, (int left, int top, int right, int bottom) at)? TooltipShown { get; private set; }

    /// <summary>
    /// Draws the tooltip for the element under the pointer once the pointer has rested on it for
    /// the delay. The words are the element's own tag writing, else the screen's writing for its
    /// command and argument, else the skin's name for that command. The plate is centred on the
    /// element by the style's offsets and kept inside the window.
    /// </summary>
    public void Tooltip(ICanvas canvas, UiPlacement place, string screen, int set, IReadOnlyList<SkinElement> elements, (int x, int y) at, QUAVIRA.Runner.Walk.PanelValues values, bool shown, int delayMs)
    {
        // Any early return leaves this null.
        TooltipShown = null;
        // Clearing the identity means that showing the tooltip again waits the full delay.
        if (!shown || _pictures.Skin.Tooltip is not { } style || at.x < 0) { _tipFor = ""; return; }
        SkinElement? under = null;
        string? words = null;
        // The topmost element that yields words wins. Elements under the pointer that yield no
        // name let lower ones be tried.
        for (int i = elements.Count - 1; i >= 0 && under == null; i--)
        {
            SkinElement candidate = elements[i];
            if (!candidate.Holds(at)) continue;
            string tagged = values.Text(candidate.Key + TagSuffix);
            string? name = tagged is { Length: > 0 } ? tagged : values.Text($"{candidate.Command}:{candidate.Argument}{TagSuffix}") is { Length: > 0 } theirs ? theirs : _pictures.Skin.NameOf(screen, candidate.Command, candidate.Argument, set);
            if (name is not null) (words, under) = (name, candidate);
        }
        // Position is part of the identity, so two elements with the same command and argument
        // restart the delay when the pointer moves between them.
        string id = under is not null ? $"{screen}|{under.Command}|{under.Argument}|{under.Left}|{under.Top}" : "";
        // The rest timer restarts whenever the pointed element changes, including when nothing is
        // under the pointer.
        if (id != _tipFor) (_tipFor, _tipSince) = (id, _clock.ElapsedMilliseconds);
        if (under is null || words is null || _clock.ElapsedMilliseconds - _tipSince < delayMs) return;
        var font = _pictures.Font(style.Font);
        // the plate's width from its words' measured size and the pad, or six pixels a letter
        // when the font is missing
        int width = font is not null ? font.Width(words) + style.PadX + 1 : (int)(words.Length * 6 / System.Math.Max(0.01f, place.Scale)) + style.PadX + 1;
        // sized to the font's cap height where the writer can fit it, with room on either side
        int height = style.Height;
        float ink = 1f;
        if (font is not null && _writer.CapSized(font, FontLook.Of(font).CapRows + TipCapStep) is { } size)
        {
            // The room is half the rows the sized font exceeds the cap height by, rounded up, plus
            // two. A target of 8 rows sized to 11 gives 4.
            int room = (int)MathF.Ceiling((size.Row - (FontLook.Of(font).CapRows + TipCapStep)) / 2f) + TipRoom;
            // The plate never shrinks below the style's height.
            int need = System.Math.Max(style.Height, (int)MathF.Ceiling(size.Row) + 4);
            (ink, height) = (size.Cap, need); width = _writer.Measure(font, words, size.Cap) + 2 * room;
        }
        // centred on the element, pushed inside the window's edges
        int left = System.Math.Clamp((under.Left + under.Right + 1) / 2 + style.X, 0, System.Math.Max(0, 640 - width));
        // Extra height beyond the style's height moves the plate up, so it grows upward from the
        // element.
        int top = System.Math.Clamp(under.Top + style.Y - (height - style.Height), 0, 480 - height);
        SkinPainter.Fill(canvas, place, left, top, left + width - 1, top + height - 1, Colours.Of(style.Fill));
        if (_writer.Mode == TextMode.Hd)
        {
            // a ring three fifths as bright as the fill along the plate's edge, in canvas pixels
            (float cl, float ct, float cr, float cb) = place.ToCanvas(left, top, left + width, top + height);
            (int x0, int y0, int x1, int y1) = ((int)cl, (int)ct, (int)MathF.Ceiling(cr) - 1, (int)MathF.Ceiling(cb) - 1);
            (byte r, byte g, byte b) f = Colours.Of(style.Fill);
            (byte, byte, byte) trace = ((byte)(f.r * 3 / 5), (byte)(f.g * 3 / 5), (byte)(f.b * 3 / 5));
            // The ring is drawn after the fill so it lies over the plate's outer pixels.
            canvas.Fill(x0, y0, x1, y0, trace); canvas.Fill(x0, y1, x1, y1, trace); canvas.Fill(x0, y0, x0, y1, trace); canvas.Fill(x1, y0, x1, y1, trace);
        }
        _writer.Label(canvas, place, font, words, (left, top, left + width - 1, top + height - 1),
            (style.PadX, style.PadY), Colours.Of(style.Ink), ink);
        // Right and bottom are inclusive, matching the filled rectangle.
        TooltipShown = (words, (left, top, left + width - 1, top + height - 1));
    }
}
