using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>Draws skin text: the HD layout where the font has one, else
/// bitmap glyphs from the font's atlas, or the canvas's own text without
/// one. Every drawn line can also be recorded.</summary>
internal sealed class SkinWriter {
  private const byte DefaultColour = 1;

  public const int WindowWidth = 408;

  private SkinPictures pictures;
  private readonly HdOriginalLines _hdOriginal = new();
  private FontSet _fonts;

  public SkinWriter(SkinPictures pictures) {
    this.pictures = pictures;
    Mode = TextMode.Original;
    _speakers = new();
  }

  /// <summary>The renderer's reading mode; Original is the default.</summary>
  public TextMode Mode { get; set; }

  /// <summary>The HD typefaces; until a set is installed, the defaults.</summary>
  public FontSet Fonts {
    // Setting null brings back the defaults on the next read.
    get => _fonts ?? (_fonts = FontSet.Default);
    set => _fonts = value;
  }

  /// <summary>When set, every drawn line is also recorded here.</summary>
  public List<WrittenLine> Written { get; set; }

  /// <summary>Dialog lines from the bottom up, styled from a dialog skin;
  /// coloured lines draw piece by piece.</summary>
  public void DialogLines(
      ICanvas canvas,
      UiPlacement place,
      DialogSkin dialog,
      IReadOnlyList<string> lines,
      IReadOnlyList<IReadOnlyList<(byte Colour, string Text)>> parts = null,
      IReadOnlyList<IReadOnlyList<(byte Colour, string Text)>> messages = null) {
    TextStyle style = new(
        dialog.Font, dialog.Colour, "Left", 0, 0, 0, "", "", 0, "");
    // Parts must match the lines one for one, or each line becomes a single default-coloured run.
    if (parts == null || parts.Count != lines.Count)
      parts = new List<IReadOnlyList<(byte, string)>>(
          lines.Select(line => (IReadOnlyList<(byte, string)>)[(DefaultColour, line)]));
    // in the original reading, the given messages replace the lines
    if (Mode == TextMode.Original && messages is { Count: > 0 })
      parts = messages;
    // A width of 0 turns wrapping off; only the original reading falls back to WindowWidth.
    int width = dialog.Width > 0 ? dialog.Width
        : Mode == TextMode.Original ? WindowWidth : 0;
    List<IReadOnlyList<(byte Colour, string Text)>> drawn = parts.SelectMany(p =>
        width <= 0 ? (IEnumerable<IReadOnlyList<(byte, string)>>)[p] : Broken(style, p, width)).ToList();
    // Only the last dialog.Lines wrapped rows show. Row i sits i steps above Bottom, so with
    // Bottom 400 and Step 16 the second-to-last row is at 384.
    int n = Math.Min(dialog.Lines, drawn.Count);
    FontImage font = pictures.Font(style.Font);
    for (int i = 0; i < n; i++) {
      int y = dialog.Bottom - dialog.Step * i;
      // single-colour lines follow the skin (colour 1 is the face's own)
      IReadOnlyList<(byte Colour, string Text)> row = drawn[^(i + 1)];
      // A single default-coloured row goes through Text, which also colours a leading speaker
      // name.
      if (row is [var (colour, only)] && colour == DefaultColour) {
        Text(canvas, place, style, only, (dialog.X, y, 640 - dialog.X,
            y + dialog.Step), shadowLayer: false);
        continue;
      }
      // Colour 1, or an index past the speaker palette, takes the skin's colour.
      List<(string Text, (byte, byte, byte) Rgb)> pieces = drawn[^(i + 1)]
          .Select(p => (p.Text, p.Colour == DefaultColour
              || p.Colour >= DialogSpeakers.Colours.Count ? style.Rgb
              : Colours.Of(DialogSpeakers.Colours[p.Colour])))
          .ToList();
      // the HD face where there is one, else the bitmap pieces side by side
      int lineWidth = 640 - 2 * dialog.X;
      (int, int, int, int) lineBox = (dialog.X, y, 640 - dialog.X, y + dialog.Step);
      if (!Hd(canvas, place, font, pieces, new LineFit(
          dialog.X, y, "Left", lineWidth, lineBox), outlineLayer: false, "dialog",
          originalCuts: false, string.Concat(pieces.Select(r => r.Text)))) {
        int x = dialog.X;
        foreach ((string t, (byte R, byte G, byte B) rgb) in pieces) {
          Write(canvas, place, font, t, x, y, rgb, shadowLayer: false);
          // Without a font each character advances 6 columns: "abc" moves x by 18.
          x += font == null ? t.Length * 6 : font.Width(t.AsSpan());
        }
        string shown = string.Concat(pieces.Select(r => r.Text));
        Record("dialog", shown, shown, lineBox, place,
            (dialog.X, y, x, y + (font?.Height ?? 7)), false, null, false);
      }
    }
  }

  /// <summary>Breaks a coloured line the way the plain one breaks, each
  /// piece keeping its characters' colours; an empty piece comes back as
  /// one empty default-coloured run.</summary>
  private IEnumerable<IReadOnlyList<(byte Colour, string Text)>> Broken(
      TextStyle style, IReadOnlyList<(byte Colour, string Text)> line, int width) {
    string text = string.Concat(line.Select(p => p.Text));
    // There is one colour per character, parallel to the concatenated text, so colours survive
    // wherever the break falls.
    byte[] colours = line.SelectMany(p =>
        Enumerable.Repeat(p.Colour, p.Text.Length)).ToArray();
    int at = 0;
    foreach (string piece in Broken(style, text, width)) {
      // Spaces trimmed between pieces are not in the piece, so the piece is found again from the
      // current offset to keep the colour array aligned with the text. An empty piece leaves the
      // offset where it is.
      at = piece.Length == 0 ? at : text.IndexOf(piece, at, StringComparison.Ordinal);
      List<(byte Colour, string Text)> runs = new();
      for (int i = 0; i < piece.Length; i++)
        if (runs.Count > 0 && runs[^1].Colour == colours[at + i])
          runs[^1] = runs[^1] with { Text = runs[^1].Text + piece[i] };
        else runs.Add((colours[at + i], piece[i].ToString()));
      at += piece.Length;
      // An empty piece still yields one row, so the dialog line count and bottom-up placement stay
      // the same.
      yield return runs.Count > 0 ? runs
          : new List<(byte Colour, string Text)> { (DefaultColour, "") };
    }
  }

  /// <summary>Breaks a line where it outruns the width, at the last fitting
  /// space; with no font the line comes back whole.</summary>
  public IEnumerable<string> Broken(TextStyle style, string line, int width) {
    FontImage font = pictures.Font(style.Font);
    while (font != null && line.Length > 0 && Measure(font, line, style.HdSize) > width) {
      int fits = line.Length;
      while (fits > 0 && Measure(font, line[..fits], style.HdSize) > width) fits--;
      // back to the last word's start (past trailing spaces), or the last
      // character when one word outruns the line
      int cut = line.LastIndexOf(' ', Math.Max(0, fits - 1), Math.Max(0, fits));
      // With no usable space the cut falls at fits, and never below 1, so each pass removes at
      // least one character and the loop ends even when one glyph is wider than the line.
      cut = cut <= 0 ? Math.Max(1, fits) : cut;
      yield return line[..cut].TrimEnd(' ');
      line = line[cut..].TrimStart(' ');
    }
    yield return line;
  }

  /// <summary>Text window message rows (separate caches; the colour comes
  /// from the skin).</summary>
  public void TextWindow(
      ICanvas canvas,
      UiPlacement place,
      TextWindowSkin window,
      string text) {
    FontImage font = pictures.Font(window.Font);
    List<string> lines = text.Split('~').ToList();
    // Lines beyond the window's rows are dropped.
    for (int i = 0; i < window.Rows.Count && i < lines.Count; i++) {
      string line = lines[i];
      // a line that outruns the field wraps at its last fitting space: the
      // words past the cut start the next line, ahead of what it held
      int fits = line.Length;
      while (font != null && fits > 0 && Measure(font, line[..fits]) > window.Width) fits--;
      if (fits < line.Length) {
        int cut = line.LastIndexOf(' ', Math.Max(0, fits - 1), Math.Max(0, fits));
        cut = cut <= 0 ? fits : cut;
        string rest = line[cut..].TrimStart(' ');
        string after = i + 1 < lines.Count ? lines[i + 1] : "";
        // Inserting and then removing the old next line keeps the count unchanged: the overflow
        // merges into the following line instead of pushing lines down. For example, ["one two
        // three", "four"] cut after "two" becomes ["one two", "three four"]. Only a last line that
        // overflows adds a new line.
        lines.Insert(i + 1, "");
        lines[i + 1] = rest + (after.Length > 0 ? " " + after : "");
        if (i + 2 < lines.Count) lines.RemoveAt(i + 2);
        line = line[..cut].TrimEnd(' ');
      }
      int width = font?.Width(line.AsSpan()) ?? line.Length * 6;
      // the window's own colour, centred in its field
      (byte R, byte G, byte B) hdTint = Colours.Of(window.Colour);
      (int, int, int, int) hdBox = (window.Centre - window.Width / 2, window.Rows[i],
          window.Centre + window.Width / 2,
          window.Rows[i] + (font?.Height ?? 7));
      if (Hd(canvas, place, font, [(line, hdTint)],
          new LineFit(window.Centre, window.Rows[i], "Centre", window.Width, hdBox)
          { Free = true }, outlineLayer: false, "window", originalCuts: false, line)) continue;
      Write(canvas, place, font, line,
          window.Centre - width / 2, window.Rows[i], hdTint);
      int left = window.Centre - width / 2;
      Record("window", line, line, hdBox, place,
          (left, window.Rows[i], left + width, window.Rows[i] + (font?.Height ?? 7)), false, null, false);
    }
  }

  /// <summary>Styled text in a box: tilde-separated lines, the last with the
  /// skin's cursor; the HD face where there is one, else the bitmap font or
  /// its shadow layer.</summary>
  public void Text(
      ICanvas canvas,
      UiPlacement place,
      TextStyle style,
      string text,
      (int X0, int Y0, int X1, int Y1) e,
      bool shadowLayer = false) {
    FontImage font = pictures.Font(style.Font);
    // tildes split the text into lines one step apart, the block centred
    // in the box when Y is negative
    string[] lines = text.Split('~');
    // The default step is the face height plus 2, so 9 without a font.
    int step = style.Step > 0 ? style.Step : (font?.Height ?? 7) + 2;
    // The block height is the steps between lines plus one line's height: 3 lines at step 9,
    // height 7, give 25.
    int bottom = (lines.Length - 1) * step + (font?.Height ?? 7);
    // A negative Y centres the block: box 0..99 and height 25 give 50 - 12 = 38.
    int y0 = style.Y < 0 ? (e.Y0 + e.Y1 + 1) / 2 - bottom / 2 : e.Y0 + style.Y;
    // The box is inclusive, and the inset applies on both sides: X0 10, X1 109 and X 4 give 100 -
    // 8 = 92.
    int maxWidth = e.X1 - e.X0 + 1 - 2 * Math.Max(0, style.X);
    for (int j = 0; j < lines.Length; j++) {
    text = lines[j];
    FontImage face = font;
    // a line wider than the field takes the skin's smaller face, if it
    // names one
    if (font != null && font.Width(text.AsSpan()) > maxWidth && style.Small.Length > 0) {
      FontImage small = pictures.Font(style.Small);
      if (small != null) face = small;
    }
    // This mirrors the trimming test below, so the record notes whether the bitmap path would cut
    // the line.
    bool auto = face != null && text.Length > 1 && face.Width(text.AsSpan()) > maxWidth
        && style.Align != "Left";
    LineFit fit = new(Anchor(style, e), y0 + j * step, style.Align,
        maxWidth, e)
        { Tail = j == lines.Length - 1 ? style.Cursor.Length : 0,
          Size = style.HdSize > 0 ? style.HdSize : 1,
          // a boxed single line centres in its box
          Centred = style.Fit == "box" && lines.Length == 1,
          Free = style.Fit == "box" };
    // the HD layout first; the bitmap path draws only when it declines
    if (Hd(canvas, place, font, HdParts(style, text, j == lines.Length - 1),
        fit, shadowLayer, "text", originalCuts: auto, text)) continue;
    // bitmap lines that are not left-aligned lose characters until they fit
    string full = text;
    // Left-aligned lines are never cut, and at least one character always stays.
    while (face != null && text.Length > 1 && face.Width(text.AsSpan()) > maxWidth && style.Align != "Left")
      text = text[..^1];
    string shown = text;
    int width = face?.Width(text.AsSpan())
        ?? (int)(text.Length * 6 / Math.Max(0.01f, place.Scale));
    int left = style.Align.Equals("Centre", StringComparison.OrdinalIgnoreCase)
        ? (e.X0 + e.X1 + 1) / 2 - width / 2
        : style.Align.Equals("Right", StringComparison.OrdinalIgnoreCase)
            ? e.X1 - style.X - width : e.X0 + style.X;
    // a smaller face sits centred on the normal face's row
    int y = y0 + j * step + (face != null && font != null
        ? (font.Height - face.Height) / 2 : 0);
    int drawX = left;
    if (style.Align.Equals("Left", StringComparison.OrdinalIgnoreCase)
        && Speaker(text) is { } s) {
      string name = text[..s.Index];
      Write(canvas, place, face, name, left, y, s.Rgb);
      left += face?.Width(name.AsSpan())
          ?? (int)(name.Length * 6 / Math.Max(0.01f, place.Scale));
      text = text[s.Index..];
    }
    Write(canvas, place, face, text, left, y, style.Rgb, shadowLayer);
    // the cursor follows the drawn text on the last line
    if (j == lines.Length - 1 && style.Cursor.Length > 0)
      Write(canvas, place, face, style.Cursor, left + width, y, style.Rgb, shadowLayer);
    // The recorded rectangle starts at the left before any speaker name was split off.
    Record("text", full, shown, e, place, (drawX, y, drawX + width,
        y + (face?.Height ?? 7)), shadowLayer, null, auto);
    }
  }

  /// <summary>Where a line's ink spans horizontally, in skin columns,
  /// measured the way Text places it; null without a font, text or ink.</summary>
  public (float X0, float X1)? InkSpan(
      UiPlacement place, TextStyle style, string text,
      (int X0, int Y0, int X1, int Y1) e, bool bitmap) {
    FontImage font = pictures.Font(style.Font);
    if (font == null || text.Length == 0) return null;
    FontLook look = FontLook.Of(font);
    // the HD layout where the font has one and bitmap isn't asked for;
    // else the bitmap glyphs' ink
    string key;
    // The assignment to key runs only when the first two tests fail, so key is set whenever the HD
    // branch below is reached.
    if (bitmap || Mode != TextMode.Original || (key = pictures.KeyOf(font)) == null) {
      int width = font.Width(text.AsSpan());
      int left = style.Align.Equals("Centre", StringComparison.OrdinalIgnoreCase)
          ? (e.X0 + e.X1 + 1) / 2 - width / 2
          : style.Align.Equals("Right", StringComparison.OrdinalIgnoreCase)
              ? e.X1 - style.X - width : e.X0 + style.X;
      (float X0, float X1)? span = null;
      int at = left;
      foreach (char m in text) {
        if (look.Ink(m) is { } ink)
          span = (span?.X0 ?? at + ink.Item1, at + ink.Item2 + 1);
        // Characters beyond the width table advance by the spacing alone here.
        at += (m < font.Widths.Count ? font.Widths[m] : 0) + font.Spacing;
      }
      return span;
    }
    int ty = style.Y < 0 ? (e.Y0 + e.Y1 + 1) / 2 - font.Height / 2 : e.Y0 + style.Y;
    LineFit fit = new(Anchor(style, e), ty, style.Align,
        e.X1 - e.X0 + 1 - 2 * Math.Max(0, style.X), e)
        { Size = style.HdSize > 0 ? style.HdSize : 1,
          Centred = style.Fit == "box", Free = style.Fit == "box" };
    LaidLine line = TextLayout.Line(
        Fonts, key, font, HdParts(style, text, last: true), fit, place, false);
    if (line == null) return null;
    List<(float L, float R)> spans =
        line.Runs.Select(r => GlyphAtlas.Shared.Ink(r, 1f))
            .OfType<(int, int, int, int)>().Select(r => (L: (float)r.Item1, R: r.Item3 + 1f))
            .Concat(line.Symbols.Select(m => (m.Item2, look.Ink(m.Item1)))
                .Where(s => s.Item2 is not null)
                .Select(s => (L: s.Item1 + s.Item2!.Value.Item1 * place.Scale,
                              R: s.Item1 + (s.Item2.Value.Item2 + 1) * place.Scale))).ToList();
    if (spans.Count == 0) return null;
    // back from canvas to skin columns across the box
    (float cx0, _, float cx1, _) = place.ToCanvas(e.X0, e.Y0, e.X1 + 1, e.Y1 + 1);
    // This maps linearly from canvas back to skin columns. With box 0..99 on canvas 0..200, canvas
    // 100 gives 0 + 100*100/200 = 50. The 0.001 floor avoids dividing by zero on a collapsed box.
    float toSkin(float cx) => e.X0 + (cx - cx0) * (e.X1 + 1 - e.X0) / Math.Max(0.001f, cx1 - cx0);
    return (toSkin(spans.Min(s => s.L)), toSkin(spans.Max(s => s.R)));
  }

  /// <summary>The x a line is anchored at for its alignment and inset.</summary>
  private static float Anchor(TextStyle style, (int X0, int Y0, int X1, int Y1) e) =>
      style.Align.Equals("Centre", StringComparison.OrdinalIgnoreCase)
          ? (e.X0 + e.X1 + 1) / 2f
          : style.Align.Equals("Right", StringComparison.OrdinalIgnoreCase)
              ? e.X1 - style.X : e.X0 + style.X;

  /// <summary>A line as HD pieces: a speaker's name in its colour, the rest
  /// in the skin's, and the cursor on the last line; empty outside the
  /// original reading.</summary>
  private List<(string Text, (byte R, byte G, byte B) Rgb)> HdParts(
      TextStyle style, string line, bool last) {
    List<(string, (byte, byte, byte))> parts = [];
    if (Mode != TextMode.Original) return parts;
    // speaker names only under a left alignment
    if (style.Align.Equals("Left", StringComparison.OrdinalIgnoreCase)
        && Speaker(line) is { } speaker) {
      parts.Add((line[..speaker.Index], speaker.Rgb));
      line = line[speaker.Index..];
    }
    parts.Add((line, style.Rgb));
    if (last && style.Cursor.Length > 0) parts.Add((style.Cursor, style.Rgb));
    return parts;
  }

  /// <summary>Reads the panel's speaker colours from its "speaker:" texts.</summary>
  public void Speakers(PanelValues values) => _speakers = values.Texts
      .Where(t => t.Key.StartsWith("speaker:", StringComparison.Ordinal))
      .ToDictionary(t => t.Key["speaker:".Length..], t => Colours.Of(t.Value));

  /// <summary>The speaker cut at the head of "Name: words", if any: how many
  /// characters the name and its colon take, and its colour.</summary>
  private (int Index, (byte R, byte G, byte B) Rgb)? Speaker(string line) {
    int colon = line.IndexOf(": ", StringComparison.Ordinal);
    // The name must be 1 to 32 characters. With no speakers read yet, nothing is coloured.
    if (_speakers.Count == 0 || colon <= 0 || colon > 32) return null;
    // Index includes the colon and its space: "Ann: hi" has its colon at 3, so the name part is
    // "Ann: " (5 characters).
    return _speakers.TryGetValue(line[..colon], out var rgb) ? (colon + 2, rgb) : null;
  }

  private Dictionary<string, (byte, byte, byte)> _speakers;

  /// <summary>Draws a line with the HD layout when the font has one in the
  /// original reading: its plate, its runs, then the symbols from the font's
  /// atlas (or shadow); false when the bitmap path should draw instead.</summary>
  private bool Hd(
      ICanvas canvas,
      UiPlacement place,
      FontImage font,
      IReadOnlyList<(string Text, (byte R, byte G, byte B) Rgb)> parts,
      LineFit fit,
      bool outlineLayer,
      string kind,
      bool originalCuts,
      string given) {
    // The HD layout runs only in the original reading, for a font with a key and at least one
    // part; otherwise the bitmap path draws.
    if (Mode != TextMode.Original || font == null || parts.Count == 0 || pictures.KeyOf(font) is not { } key) return false;
    // An outline pass without a shadow atlas has nothing to draw. Returning true stops the bitmap
    // path from drawing it instead, and the line is not recorded.
    if (outlineLayer && font.Shadow == null) return true;
    LaidLine line = TextLayout.Line(
        Fonts, key, font, parts, fit, place, outlineLayer);
    // When the layout gives no line, the bitmap path draws instead.
    if (line == null) return false;
    // The plate fills first so the runs and symbols draw on top.
    if (line.Plate is { } plate)
      canvas.Fill(plate.Item1, plate.Item2, plate.Item3, plate.Item4, plate.Item5);
    foreach (TextRun run in line.Runs) canvas.Text(run);
    // symbols the layout leaves to the font draw from its atlas at their place
    foreach ((char symbol, float cx, float cy, (byte R, byte G, byte B) colour)
        in line.Symbols) {
      TextureImage from = outlineLayer ? font.Shadow : font.Picture;
      if (from != null)
        _hdOriginal.DrawAt(canvas, place, font, from, symbol.ToString(), cx, cy,
            colour);
    }
    Record(kind, given, line.Shown,
        fit.Box, place, default, outlineLayer, line, originalCuts);
    return true;
  }

  /// <summary>Adds a drawn line to Written when a pass collects them.</summary>
  private void Record(
      string kind, string text, string shown,
      (int X0, int Y0, int X1, int Y1) box, UiPlacement place,
      (int X0, int Y0, int X1, int Y1) rect, bool outline, LaidLine laid, bool originalCuts) {
    if (Written == null) return;
    // Laid-out lines record a zero canvas rectangle; their runs carry the positions.
    var (cx0, cy0, cx1, cy1) = laid != null ? (0f, 0f, 0f, 0f)
        : place.ToCanvas(rect.X0, rect.Y0, rect.X1, rect.Y1);
    Written.Add(new WrittenLine(kind, text, shown, box, (cx0, cy0, cx1, cy1),
        laid?.Shrink ?? 1f, laid?.Squeeze ?? 1f, laid?.Runs ?? Array.Empty<TextRun>(), outline, originalCuts));
  }

  /// <summary>Draws one single-coloured line at a skin position.</summary>
  public void Line(
      ICanvas canvas,
      UiPlacement place,
      FontImage font,
      string line,
      int x,
      int y,
      (byte R, byte G, byte B) tint) {
    int width = Measure(font, line);
    (int, int, int, int) box = (x, y, x + width - 1, y + (font?.Height ?? 7) - 1);
    if (Hd(canvas, place, font, [(line, tint)], new LineFit(x, y, "Left", width, box)
        { Free = true }, outlineLayer: false, "line", originalCuts: false, line)) return;
    Write(canvas, place, font, line, x, y, tint);
    Record("line", line, line, box, place,
        (x, y, x + width, y + (font?.Height ?? 7)), false, null, false);
  }

  /// <summary>Total advance width, plus the inter-glyph spacing.</summary>
  public int Measure(FontImage font, string text, float size = 0) {
    // the HD layout measures at the line's size
    if (Mode == TextMode.Original && font != null && pictures.KeyOf(font) is { } key
        && TextLayout.Width(Fonts, key, font, text, size > 0 ? size : 1) is { } width)
      return (int)float.Ceiling(width);
    return font?.Width(text.AsSpan()) ?? text.Length * 6;
  }

  /// <summary>The HD layout's sizing for capitals capRows tall; null outside
  /// the original reading or without an HD face.</summary>
  public (float Cap, float Row)? CapSized(FontImage font, int capRows) =>
      Mode == TextMode.Original && font != null && pictures.KeyOf(font) is { } key
          ? TextLayout.CapSized(Fonts, key, font, capRows) : null;

  /// <summary>Centred in a box; the bitmap fallback draws at the box's
  /// padded corner.</summary>
  public void Label(
      ICanvas canvas,
      UiPlacement place,
      FontImage font,
      string text,
      (int X0, int Y0, int X1, int Y1) box,
      (int X, int Y) pad,
      (byte R, byte G, byte B) tint,
      float size = 1f) {
    LineFit fit = new((box.X0 + box.X1 + 1) / 2f, box.Y0 + pad.Y, "Centre",
        box.X1 - box.X0 + 1, box) { Centred = true, Free = true, Size = size };
    if (Hd(canvas, place, font, [(text, tint)], fit, outlineLayer: false, "label",
        originalCuts: false, text)) return;
    // The bitmap fallback is not centred; it starts at the padded corner.
    Line(canvas, place, font, text, box.X0 + pad.X, box.Y0 + pad.Y, tint);
  }

  /// <summary>Draws bitmap glyphs from the font's atlas (or its shadow);
  /// characters past the table draw as '?', zero-width glyphs only advance.</summary>
  private void Write(
      ICanvas canvas,
      UiPlacement place,
      FontImage font,
      string line,
      int x, int y,
      (byte R, byte G, byte B) tint,
      bool shadowLayer = false) {
    TextureImage atlas = shadowLayer ? font?.Shadow : font?.Picture;
    // A shadow pass with no shadow atlas draws nothing, rather than falling back to canvas text.
    if (shadowLayer && atlas is null) return;
    if (font is null || atlas is null) {
      // without a font atlas the canvas writes the text itself
      (float cx, float cy) = place.ToCanvas(x, y);
      canvas.Write(line, (int)cx, (int)cy, tint);
      return;
    }
    if (Mode == TextMode.HdOriginal) {
      _hdOriginal.Draw(canvas, place, font, atlas, line, x, y, tint);
      return;
    }
    foreach (char c in line) {
      // This relies on '?' being inside the width table.
      char g = c < font.Widths.Count ? c : '?';
      int width = font.Widths[g];
      // Zero-width glyphs draw nothing but still add the spacing.
      if (width > 0) {
        (float ax, float ay, float bx, float by) =
            place.ToCanvas(x, y, x + width, y + font.Height);
        canvas.Image(atlas, font.Left[g], 0,
            width, font.Height, ax, ay, bx, by, tint, place.Sampling);
      }
      x += width + font.Spacing;
    }
  }
}
