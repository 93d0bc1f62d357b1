/*
 * Draws an item box and its page from a panel's values, which are read by key plus a suffix such
 * as ".name" or ".lines". Paint lays out the box in order: background, frame parts sized to the
 * icon's cell count, the shaded well, the icon, the centred name, then stacked text lines. The
 * lines share one vertical cursor that each painted line moves down. Pictures missing from the
 * skin are skipped, not drawn. PaintPage is separate and uses fixed page positions.
 */
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// A picture and one panel's values, drawn as SiRinfo.DrawPicture draws one: the frame
/// on the child's insets, the picture around the inner top-left, the five lines
/// shadowed one pixel down and right, and the icon dimmed through the shade type.
/// </summary>
internal sealed class ItemBoxPainter(SkinPictures pictures, SkinWriter writer)
{
    private const int Cell = 27, Frame = 14, Well = 20;
    private const int NameDown = 18, LinesDown = 36, Step = 10, LinesRight = 36, NameRight = 115;
    private const int BorderEnd = 223, PageLeft = 100, PageTop = 136;
    private const int TextLeft = 136, TextTop = 168, TextStep = 18, TextWidth = 380;

    public void Paint(ICanvas canvas, UiPlacement place, ItemBoxSkin box,
        PanelValues values, string key)
    {
        int x = box.X, y = box.Y;
        if (pictures.Picture(box.Box) is { } boxPicture)
        {
            SkinPainter.Draw(
                canvas, place, boxPicture, x, y);
        }

        int width = 1, height = 1;
        // The icon is looked up only when the panel holds at least one picture for the ".icon"
        // key, and then only the first picture's Number is used.
        SkinImage? icon = values.PicturesOf(key + ".icon") is [var first, ..]
            ? pictures.Picture(box.Icon, first.Number) : null;
        if (icon is not null)
        {
            // Cell counts use integer division with a floor of one. A 60-pixel-wide icon gives 60
            // / 27 = 2 cells, and a 20-pixel icon gives 0, raised to 1.
            width = Math.Max(1, icon.Width / Cell);
            height = Math.Max(1, icon.Height / Cell);
        }

        // Frame parts grow with the cell counts. At two cells wide the top part is 27 * 2 + 13 =
        // 67 pixels and the bottom part is 60 pixels, leaving room for the 7-pixel corner.
        Part(canvas, place, box.Left, 0, 6, Cell * height + 12,
            x + Frame, y + Frame);
        Part(canvas, place, box.Top, 0, Cell * width + 13, 6, x + Frame, y + Frame);
        Part(canvas, place, box.Right, 0, 7, Cell * height + 12,
            x + Well + Cell * width, y + Frame);
        Part(canvas, place, box.Bottom, 0, Cell * width + 6, 6,
            x + Frame, y + Well + Cell * height);
        // The bottom-right corner is cut from the Bottom picture starting 223 pixels in
        // (BorderEnd), 7 by 6 pixels.
        Part(canvas, place, box.Bottom, BorderEnd, 7, 6,
            x + Well + Cell * width, y + Well + Cell * height);
        // Shade works in canvas pixels, so the position is converted and the size is multiplied by
        // place.Scale, then truncated to whole pixels.
        var (left, top) = place.ToCanvas(x + Well, y + Well);
        canvas.Shade((int)left, (int)top, (int)(Cell * width * place.Scale),
            (int)(Cell * height * place.Scale), Colours.Of(box.Shade));
        if (icon is not null)
        {
            SkinPainter.Draw(canvas, place, icon, x + Well + 1, y + Well);
        }

        // At one cell wide the name's centre is x + 115 + 48 / 2 = x + 139. The name is centred in
        // a 300-pixel box around that point.
        int nameMiddle = x + NameRight + (Cell * width + 21) / 2;
        writer.Text(canvas, place, box.Name with { Align = "Centre", X = 0, Y = 0 },
            values.Text(key + ".name"),
            (nameMiddle - 150, y + NameDown, nameMiddle + 150, y + NameDown + Frame));
        // lineDown is the cursor passed by ref to every Line call. Each non-empty line moves it
        // down 10 pixels.
        int lineLeft = x + LinesRight + Cell * width, lineDown = y + LinesDown;
        Line(canvas, place, box.Line with { Colour = box.Restricted },
            box.LineShadow, values.Text(key + ".restricted"), lineLeft, ref lineDown);
        // The notice is drawn twice: first in the shadow colour one pixel right and down, then on
        // top. Both copies are centred under the name, and the cursor advances one step.
        if (values.Text(key + ".notice") is { Length: > 0 } notice)
        {
            TextStyle middle = box.Line with { Align = "Centre", X = 0, Y = 0 };
            writer.Text(canvas, place, middle with { Colour = box.LineShadow }, notice,
                (nameMiddle - 149, lineDown + 1, nameMiddle + 151, lineDown + 11));
            writer.Text(canvas, place, middle, notice,
                (nameMiddle - 150, lineDown, nameMiddle + 150, lineDown + Step));
            lineDown += Step;
        }

        // Lines are separated by '~', and empty entries are dropped, so "a~~b" paints two lines.
        foreach (string line in values.Text(key + ".lines")
            .Split('~', StringSplitOptions.RemoveEmptyEntries))
        {
            Line(canvas, place, box.Line, box.LineShadow, line, lineLeft, ref lineDown);
        }

        // This step always leaves a 10-pixel gap before the price, even when no lines were painted
        // above it.
        lineDown += Step;
        Line(canvas, place, box.Price, box.PriceShadow,
            values.Text(key + ".price"), lineLeft, ref lineDown);
        // The division panel needs both a non-empty "division.left" text and a "division.back"
        // picture.
        if (values.Text("division.left").Length > 0)
        {
            SkinImage? back = pictures.Picture("division.back");
            if (back is not null)
            {
                DrawDivision(canvas, place, back, values, x, y, box);
            }
        }
    }

    /// The page's own picture and lettering, a line per 18 pixels from the top-left:
    /// empty lines count but do not paint.
    public void PaintPage(ICanvas canvas, UiPlacement place, ItemBoxSkin box,
        PanelValues values, string key)
    {
        SkinImage? page = pictures.Picture(box.Page);
        if (page is not null)
        {
            SkinPainter.Draw(canvas, place, page, PageLeft, PageTop);
        }

        string[] lines = values.Text(key).Split('\n');
        // A null PageText stops the loop before any text is drawn. Empty lines still count toward
        // i, so line i sits at 168 + 18 * i.
        for (int i = 0; i < lines.Length && box.PageText is { } style; ++i)
        {
            if (lines[i].Length > 0)
            {
                int top = TextTop + TextStep * i;
                writer.Text(canvas, place, style with { Align = "Left", X = 0, Y = 0 },
                    lines[i], (TextLeft, top, TextLeft + TextWidth, top + Frame));
            }
        }
    }

    /// The division panel under the item table: a fixed picture, then the
    /// title and the two lines, each centred on its own place.
    private void DrawDivision(ICanvas canvas, UiPlacement place, SkinImage picture,
        PanelValues values, int x, int y, ItemBoxSkin box)
    {
        SkinPainter.Draw(canvas, place, picture, x + 6, y + 129);
        // This local Line hides the private Line method inside DrawDivision. It centres text in a
        // 130-pixel box on x + middle.
        void Line(string key, int middle, int down, TextStyle style) => writer.Text(
            canvas, place, style with { Align = "Centre", X = 0, Y = 0 },
            values.Text(key),
            (x + middle - 65, y + down, x + middle + 65, y + down + Frame));
        Line("division.title", 77, 133, box.Name);
        Line("division.left", 34, 151, box.Line);
        Line("division.right", 119, 151, box.Line);
    }

    /// One of the frame's parts, at its own corner, cut to the shown size.
    private void Part(ICanvas canvas, UiPlacement place, string key, int left, int width,
        int height, int x, int y)
    {
        if (pictures.Picture(key) is { } part)
        {
            // The cut starts `left` pixels into the picture and is clamped to the picture's own
            // remaining width and height.
            SkinPainter.Draw(canvas, place, part with
            {
                X = part.X + left, Width = Math.Min(width, part.Width - left),
                Height = Math.Min(height, part.Height),
            }, x, y);
        }
    }

    /// One line's shadow under its text, then the text from the given left edge,
    /// one line per 10 pixels.
    private void Line(ICanvas canvas, UiPlacement place, TextStyle style, string shadow,
        string text, int x, ref int y)
    {
        // An empty text returns without moving the cursor, so here, unlike in PaintPage, empty
        // lines take no space.
        if (text.Length == 0)
        {
            return;
        }

        TextStyle flat = style with { Align = "Left", X = 0, Y = 0 };
        writer.Text(canvas, place, flat with { Colour = shadow }, text,
            (x + 1, y + 1, x + 200, y + 11));
        writer.Text(canvas, place, flat, text, (x, y, x + 200, y + Step));
        y += Step;
    }
}
