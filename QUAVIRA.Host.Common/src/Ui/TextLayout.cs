using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>How a run of text is painted: its fill, outline and shadow.</summary>
internal sealed record TextPaint(
    (byte R, byte G, byte B)? Fill,
    (byte R, byte G, byte B)? Outline = null,
    float OutlineWidth = 0,
    (byte R, byte G, byte B)? Shadow = null,
    float ShadowDepth = 0)
{
}

/// <summary>Where a window lays its text: a font, how to size it, and a box to lay it out in.</summary>
/// <remarks>
/// <see cref="Line"/> lays one line out and is what a window draws; <see cref="Width"/> measures a line as it would be drawn and <see cref="CapSized"/> turns a cap height back into a size.
/// </remarks>
internal static class TextLayout
{
    /// <summary>The smallest factor a line's type is shrunk by to fit its room.</summary>
    const float LeastShrink = 0.85f;

    /// <summary>The smallest factor a line is squeezed by on top of its shrink.</summary>
    const float LeastSqueeze = 0.9f;

    /// <summary>The outline's width in canvas units, before the window's own scale is applied.</summary>
    const float OutlineWidth = 1;

    /// <summary>Lays one line out, fitting it to its field and placing it for its window's scale.</summary>
    /// <param name="set">The windows' typefaces.</param>
    /// <param name="fontKey">The window's font key.</param>
    /// <param name="font">The font the window resolved, which supplies the pitch and the look of the text.</param>
    /// <param name="parts">The line in runs, each with the colour it is tinted with.</param>
    /// <param name="fit">How the window fits the line to its field.</param>
    /// <param name="place">Where the dialog stands on the canvas and the size its art is drawn at.</param>
    /// <param name="outlineLayer">True to lay out the glyphs' outlines rather than the glyphs themselves.</param>
    /// <returns>The line laid out, or null when the window's type has no such font.</returns>
    public static LaidLine? Line(FontSet set, string fontKey, FontImage font, IReadOnlyList<(string Text, (byte R, byte G, byte B) Fill)> parts, LineFit fit,
        UiPlacement place, bool outlineLayer)
    {
        var role = set.Of(fontKey);
        if (role == null)
        {
            return null;
        }

        var look = FontLook.Of(font);
        var s = place.Scale;
        var (text, glyphs, pens, symbols, across) = Measured(role, look, font, string.Concat(parts.Select(p => p.Text)), fit.Size * VerticalFit(role, look, fit), s);
        // The last fit.Tail glyphs are left out of the width the line is fitted by. A tail longer
        // than the line leaves none.
        var drawn = Math.Max(0, glyphs.Length - fit.Tail);

        //  The room the line gets: the field's own pixels, or the line's own width when its definition leaves the fit free.
        var pixelWidth = Math.Max(1, font.Width(text.AsSpan(0, drawn)) - font.Spacing);
        // A left-aligned line never gets less room than its own pixel width, and a fixed field
        // never more than role.Room times it. The result is in canvas pixels.
        var room = (fit.Free ? fit.Room > 0 ? fit.Room : pixelWidth : float.Min(float.Max(fit.Room > 0 ? fit.Room : pixelWidth, fit.Align.Equals("Left", StringComparison.OrdinalIgnoreCase) ? pixelWidth : 0),
            pixelWidth * role.Room)) * s;

        var size = across;
        var squeeze = 1.0f;
        var shrink = 1.0f;
        //  Shrink the type gently if the line does not fit, then squeeze it if it still does not.
        if (pens[drawn] * size > room)
        {
            // The shrink never goes below 0.85 and the squeeze never below 0.9. With room 80 and a
            // natural width of 100, the shrink stops at 0.85 (width 85), so the squeeze is 80 /
            // 85, about 0.94.
            shrink = float.Max(LeastShrink, room / (pens[drawn] * size));
            if (pens[drawn] * size * shrink > room)
            {
                squeeze = float.Max(LeastSqueeze, room / (pens[drawn] * size * shrink));
            }
        }
        size *= shrink;

        //  Drop letters from the end of a line that is not left aligned until it fits.
        var fitted = drawn;
        // Stops at one glyph, and allows half a pixel so rounding does not cut a letter that fits.
        for (; fitted > 1 && pens[fitted] * size * squeeze > room + 0.5f && !fit.Align.Equals("Left", StringComparison.OrdinalIgnoreCase); fitted--)
        {
        }
        // The pen at the cut includes the kerning toward the first dropped glyph, which is taken
        // off here.
        var width = (fitted < drawn ? pens[fitted] - TrailingKern(role.Face, glyphs, fitted) : pens[drawn]) * size * squeeze;
        // A line that was not cut still draws its tail glyphs, though they were left out of its
        // width and its fit.
        var shown = (fitted < drawn) ? fitted : glyphs.Length;

        var (refStartX, _) = At(place, fit, fit.X, fit.Top);
        //  The line is placed here: centred, right or left aligned on its origin, and baselined on the middle of its box when it is centred there, or else below its cap rows.
        var originX = fit.Align.Equals("Centre", StringComparison.OrdinalIgnoreCase) ? refStartX - width / 2 : fit.Align.Equals("Right", StringComparison.OrdinalIgnoreCase) ? refStartX - width : refStartX;
        // The +1 counts the box's inclusive bottom row. Adding half the cap height centres the
        // capitals on the box, not the whole line.
        var y = fit.Centred ? At(place, fit, fit.X, (fit.Box.Top + fit.Box.Bottom + 1) / 2.0f).Y + role.Face.CapUnits * size / 2 : At(place, fit, fit.X, fit.Top + look.CapBottom + 1).Y;
        var clip = Clip(place, fit, font, originX, room, float.Max(width, pens[shown] * size * squeeze));
        // Keeps the descenders, and two scale units below them, inside the clip.
        clip.Bottom = float.Max(clip.Bottom, y + role.Face.Descent * size + 2 * s);

        if (outlineLayer)
        {
            if (look.Plate is var (plateTop, plateBottom))
            {
                var (_, plateTopY) = At(place, fit, fit.X, fit.Top + plateTop);
                var (_, plateBottomY) = At(place, fit, fit.X, fit.Top + plateBottom + 1);
                // With a plate, the outline layer is one rectangle in the first part's colour, one
                // scale unit wider on each side, with inclusive right and bottom edges.
                return new LaidLine([], ((int)float.Round(originX - s), (int)float.Round(plateTopY), (int)float.Round(originX + width + s) - 1, (int)float.Round(plateBottomY) - 1, parts[0].Fill),
                    shrink, squeeze, text[..fitted], width, room);
            }
        }

        var paint = new Paint(look, s, outlineLayer);
        var runs = new Pen(role.Face, size * squeeze, (originX, y), clip, squeeze);
        var (laid, symbol) = Runs(parts, text, glyphs, pens, symbols, shown, runs, paint, font, look, s);
        return new LaidLine(laid, null, shrink, squeeze, text[..fitted], width, room) { Symbols = symbol };
    }

    /// <summary>How wide a line would be drawn, for a window that sizes itself from its content.</summary>
    /// <remarks>
    /// A real type face carries its own side bearings, so a span is measured by the face this renderer draws it in rather than by its glyph widths in the classic font.
    /// </remarks>
    /// <returns>The advance width of <paramref name="text"/> in this renderer's pixels, or null when the set has no such font.</returns>
    public static float? Width(FontSet set, string fontKey, FontImage font, string text, float size = 1)
    {
        var role = set.Of(fontKey);
        if (role == null)
        {
            return null;
        }
        var (_, _, pens, _, across) = Measured(role, FontLook.Of(font), font, text, size, 1);
        // Measured at scale 1, so no placement scale applies here. Tail glyphs are counted too.
        return pens[^1] * across;
    }

    /// <summary>The size that gives a cap of <paramref name="capRows"/> rows, and the rows the face's cap, ascent and descent take with it.</summary>
    /// <returns>The size and the row height, or null when the set has no such font.</returns>
    public static (float Cap, float Row)? CapSized(FontSet set, string fontKey, FontImage font, int capRows)
    {
        var role = set.Of(fontKey);
        if (role == null)
        {
            return null;
        }
        var look = FontLook.Of(font);
        // Cap undoes the CapRows times role.Size factor that Measured applies. With CapUnits 700,
        // Descent 200 and 7 cap rows, Row is 7 × 1100 / 700 = 11.
        return (capRows / (look.CapRows * role.Size), capRows * (role.Face.CapUnits + 2f * role.Face.Descent) / role.Face.CapUnits);
    }

    /// <summary>Maps a point in the line's box units onto the canvas.</summary>
    private static (float X, float Y) At(UiPlacement place, LineFit fit, float x, float y)
    {
        var (_, _, px, py) = place.ToCanvas(fit.Box.Left, fit.Box.Top, x, y);
        return (px, py);
    }

    /// <summary>Builds one tinted run per part of the line, over its visible glyphs only, and places its symbols.</summary>
    /// <remarks>Symbols are drawn from the image font, so they are left out of the runs and placed by their pens instead.</remarks>
    private static (List<TextRun> Runs, List<(char Symbol, float X, float Y, (byte R, byte G, byte B))> Symbols) Runs(IReadOnlyList<(string Text, (byte R, byte G, byte B) Fill)> parts, string text, int[] glyphs,
        float[] pens, bool[] symbols, int drawn, Pen at, Paint paint, FontImage font, FontLook look, float s)
    {
        var runs = new List<TextRun>();
        var symbol = new List<(char Symbol, float X, float Y, (byte R, byte G, byte B))>();
        var start = 0;
        foreach (var (part, colour) in parts)
        {
            var end = Math.Min(drawn, start + part.Length);
            // Start counts characters of the original parts. Measured only swaps characters one
            // for one, so these indices still line up with the text.
            var indices = Enumerable.Range(start, Math.Max(0, end - start)).Where(i => !symbols[i]).ToList();
            if (indices.Count > 0 && part.Trim().Length > 0)
            {
                // Pen.Across already holds the squeeze, so dividing it out gives the em size. The
                // squeeze is passed on separately.
                runs.Add(new TextRun(string.Concat(indices.Select(i => text[i])), at.Face, at.Across / at.Squeeze * at.Face.UnitsPerEm, at.Baseline,
                    [.. indices.Select(i => glyphs[i])], [.. indices.Select(i => pens[i] * at.Across)], paint.Of(colour), at.Clip, at.Squeeze));
            }
            foreach (var i in Enumerable.Range(start, Math.Max(0, end - start)).Where(i => symbols[i]))
            {
                //  The symbol's ink is centred in its pen's advance and its top set on the row's cap line.
                var width = (pens[i + 1] - pens[i]) * at.Across;
                symbol.Add((text[i], at.Baseline.X + pens[i] * at.Across + (width - font.Widths[text[i]] * s) / 2, at.Baseline.Y - (look.CapBottom + 1) * s, colour));
            }
            start += part.Length;
        }
        return (runs, symbol);
    }

    /// <summary>Scales a centred line down so its cap rows, with room for the descent, fit its box, never enlarging one that already does.</summary>
    private static float VerticalFit(FontRole role, FontLook look, LineFit fit)
    {
        if (!fit.Centred)
        {
            return 1;
        }
        // Four rows of the inclusive box height are kept as margin: a box from row 10 to row 29
        // gives 16.
        var height = fit.Box.Bottom - fit.Box.Top + 1 - 4;
        var cap = look.CapRows * role.Size * fit.Size * (role.Face.CapUnits + 2 * role.Face.Descent) / role.Face.CapUnits;
        return cap <= height ? 1 : height / cap;
    }

    /// <summary>Shapes a line and reads off its pens in face units, and the scale from them to canvas pixels.</summary>
    private static (string Text, int[] Glyphs, float[] Pens, bool[] Symbols, float Across) Measured(FontRole role, FontLook look, FontImage font, string text, float size, float s)
    {
        if (look.CapsOnly)
        {
            text = text.ToUpperInvariant();
        }

        var face = role.Face;
        // Characters past the image font's widths that the face lacks become '?'. Ones inside
        // those widths stay and are drawn as symbols.
        text = string.Concat(text.Select(c => c >= font.Widths.Count && !face.Has(c) ? '?' : c));
        // Face units to canvas pixels: a capital of CapUnits spans CapRows × s × role.Size × size
        // pixels.
        var across = (look.CapRows * s * role.Size) * size / face.CapUnits;
        // Control characters, DEL and anything the face lacks are drawn from the image font.
        var symbols = text.Select(c => c < ' ' || c == 127 || !face.Has(c)).ToArray();
        var glyphs = face.Glyphs(text, look.SmallCaps);
        var pens = face.Pens(glyphs);
        var pen = new float[glyphs.Length + 1];
        for (var i = 0; i < glyphs.Length; i++)
        {
            var c = text[i];
            // A symbol advances by its image-font width plus spacing, turned from pixels into face
            // units by dividing by across. A character past the image font's widths advances
            // nothing. A face glyph drops its kerning toward a following symbol, since the symbol
            // is not drawn from the face.
            pen[i + 1] = pen[i] + (symbols[i] ? (c < font.Widths.Count ? font.Widths[c] + font.Spacing : 0) * s / across : pens[i + 1] - pens[i] - (i + 1 < glyphs.Length && symbols[i + 1] ? face.Kern(glyphs[i], glyphs[i + 1]) : 0));
        }
        return (text, glyphs, pen, symbols, across);
    }

    /// <summary>The kerning between the glyph that would be drawn last and the first one left out, which a fitted line removes from its advance.</summary>
    private static float TrailingKern(TextFace face, int[] glyphs, int shown) => shown < glyphs.Length ? face.Kern(glyphs[shown - 1], glyphs[shown]) : 0;

    /// <summary>The rectangle a fitted line may be drawn in, margined a quarter of the font's height on every side.</summary>
    private static (float Left, float Top, float Right, float Bottom) Clip(UiPlacement place, LineFit fit, FontImage font, float left, float room, float width)
    {
        var height = font.Height;
        // A quarter of the height, rounded up: a height of 13 gives a gap of 4.
        var gap = (height + 3) / 4;
        var (x1, y1) = At(place, fit, fit.Box.Left - 1, Math.Min(fit.Box.Top, fit.Top) - gap);
        var (x2, y2) = At(place, fit, fit.Box.Right + 2, Math.Max(fit.Box.Bottom + 1, fit.Top + height) + gap);
        var across = (height + 3) / 4 * place.Scale;
        // The clip also widens to the line's room or width plus that margin, so a line wider than
        // its box is not cut at the box edge.
        return (Math.Min(x1, left - across), y1, Math.Max(x2, left + float.Max(room, width) + across), y2);
    }

    /// <summary>The look's fill multiplied by the run's own colour.</summary>
    private static (byte R, byte G, byte B) Tinted((byte R, byte G, byte B) fill, (byte R, byte G, byte B) tint) =>
        ((byte)(fill.R * tint.R / 255), (byte)(fill.G * tint.G / 255), (byte)(fill.B * tint.B / 255));

    /// <summary>Everything a run of text is painted with, apart from its colour.</summary>
    private readonly record struct Paint(FontLook Look, float S, bool OutlineLayer)
    {
        /// <summary>
        /// The outline layer has no fill and outlines in the run's colour. Otherwise the look's
        /// fill is tinted by that colour, and the outline width and shadow depth are one scale unit
        /// each.
        /// </summary>
        public TextPaint Of((byte R, byte G, byte B) colour) => OutlineLayer
            ? new TextPaint(null, colour, 1 * S)
            : new TextPaint(Tinted(Look.Fill, colour), Look.Outline, 1 * S, Look.Shadow, S);
    }

    /// <summary>Where and how large a line's runs are drawn.</summary>
    private readonly record struct Pen(TextFace Face, float Across, (float X, float Y) Baseline, (float Left, float Top, float Right, float Bottom) Clip, float Squeeze);
}
