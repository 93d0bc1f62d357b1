using System.Runtime.CompilerServices;
using QUAVIRA.Content.Maps;
using QUAVIRA.Content.Screens;
using QUAVIRA.Core;
using QUAVIRA.Core.Automap;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// The map book's draw values that depend on runtime state: the part's window with its radar dots, the flags laid down and
/// the player's arrow, and the note's lines.
/// </summary>
internal static class MapValues
{
    /// <summary>The width, in pixels, a note line wraps to.</summary>
    const int NoteWidth = 123;

    /// <summary>The width, in pixels, of one frame of the arrow picture.</summary>
    const int ArrowSide = 7;

    /// <summary>The half the flag's picture centres on, so a flag stands on its square.</summary>
    const int FlagOffset = 7;

    /// <summary>The cursor the note ends with while it shows.</summary>
    const char Cursor = '\u007F';

    /// <summary>The radar dots' colours: white, and red for a creature.</summary>
    const ushort RadarWhite = 0xFFFF, RadarRed = 0xF800;

    /// <summary>Each book's radar dots, asked once per book.</summary>
    static readonly ConditionalWeakTable<MapBook, IReadOnlyList<RadarDot>> Dots = new();

    /// <summary>The work resource each book's window is drawn in.</summary>
    static readonly ConditionalWeakTable<MapBook, WindowPictures> Windows = new();

    /// <summary>
    /// Adds the book's values: the part's window image when a part, the map file, the automap and the pictures are at hand,
    /// and the note as the lines the panel holds, the last ending with the cursor while it shows.
    /// </summary>
    /// <param name="radar">Gives a part's radar dots; asked once per book.</param>
    public static void Add(
        MapBook book,
        LevelMapFile? file,
        LevelAutomap? map,
        AutomapPictures? pictures,
        float heading,
        FontMetrics? noteFont,
        Dictionary<string, string> texts,
        Dictionary<string, TextureImage> images,
        Func<AutomapPart, IReadOnlyList<RadarDot>>? radar = null)
    {
        if (book.Part is { } part && file is not null && map is not null && pictures is not null)
        {
            // The cache holds whatever the first call for this book gives, so a later radar
            // function is ignored. A book first drawn with no radar keeps an empty list.
            IReadOnlyList<RadarDot> dots = Dots.GetValue(book, _ => radar?.Invoke(part) ?? []);
            // The part's place in the automap's list picks the pixels and palette read from the
            // map file.
            images["map.view"] = Window(book, part, file, map.Parts.ToList().IndexOf(part), pictures, heading, dots);
        }

        List<string> note = Lines(book.Text, noteFont);
        for (int line = 0; line < note.Count; line++)
            texts["map.note." + line.ToString(System.Globalization.CultureInfo.InvariantCulture)] = note[line];

        if (book.CursorShown)
        {
            // When the note has no lines, the cursor stands alone on line zero. With three lines,
            // it is added to map.note.2.
            int last = Math.Max(note.Count - 1, 0);
            texts["map.note." + last.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
                (note.Count > 0 ? note[^1] : "") + Cursor;
        }
    }

    /// <summary>
    /// The part's window picture: the seen squares' pixels, the radar dots, the flags laid down and the player's arrow at the
    /// player's square and heading.
    /// </summary>
    static TextureImage Window(
        MapBook book,
        AutomapPart part,
        LevelMapFile file,
        int index,
        AutomapPictures pictures,
        float heading,
        IReadOnlyList<RadarDot> dots)
    {
        int width = MapBook.Window.Right - MapBook.Window.Left, height = MapBook.Window.Bottom - MapBook.Window.Top;
        WindowPictures resource = Windows.GetValue(book, _ => new WindowPictures());
        // The buffer is made again only when the window's size changes. Otherwise it is reused,
        // which is why it is cleared each frame.
        if (resource.Scratch.Length != width * height * 4)
            resource.Scratch = new byte[width * height * 4];
        byte[] rgba = resource.Scratch;
        Array.Clear(rgba);

        // Each output pixel samples the drawn source square; a pixel whose square was not seen stays transparent.
        ScreenArea source = book.DrawnSource;
        Pixels(part, file.Pixels(index), file.Palette(index), source, width, height, rgba);

        // The scale from source squares to window pixels.
        float xFactor = (float)width / (source.Right - source.Left), yFactor = (float)height / (source.Bottom - source.Top);

        // Each radar dot, red for a creature and white otherwise; a dot outside the window is left off.
        foreach (RadarDot dot in dots)
        {
            // Dots above or left of the drawn source are dropped before any scaling.
            if (dot.X - source.Left < 0 || dot.Y - source.Top < 0)
                continue;
            // Adding half a square puts the dot at its square's middle. With a factor of 4 and an
            // offset of 3, that is 12 + 2 = pixel 14, inside the square's pixels 12 to 15.
            int x = X87.Chop(xFactor * 0.5d + X87.Chop((double)(dot.X - source.Left) * xFactor));
            int y = X87.Chop(0.5 * yFactor + X87.Chop((double)(dot.Y - source.Top) * yFactor));
            if (x >= 0 && y >= 0 && x < width && y < height)
                Rgb565.Write(dot.Creature ? RadarRed : RadarWhite, 0xFF, rgba, (y * width + x) * 4);
        }

        // All 128 marker slots are scanned, and an empty slot is null.
        for (int slot = 0; slot < 128; slot++)
        {
            AutomapMarker? marker = part.MarkerSlots[slot];
            if (marker is null || marker.X - source.Left < 0 || marker.Y - source.Top < 0)
                continue;
            int x = X87.Chop(xFactor * 0.5d + X87.Chop((double)(marker.X - source.Left) * xFactor)) - 7;
            int y = X87.Chop(0.5 * yFactor + X87.Chop((double)(marker.Y - source.Top) * yFactor)) - 7;
            // Colours outside 0 to 2 are clamped to the nearest of the three pictures. The
            // selected slot is drawn from the lit set.
            RgbPicture picture = (slot == book.Selected ? pictures.FlagsOn : pictures.FlagsOff)[Math.Clamp(marker.Colour, 0, 2)];
            Blit(picture, 0, picture.Width, x, y, width, height, rgba);
        }

        (int playerX, int playerY) = book.MapToScreen(book.PlayerAt.X, book.PlayerAt.Y, source);
        playerX -= MapBook.Window.Left;
        playerY -= MapBook.Window.Top;
        // This admits any arrow that may reach the window. Blit clips whatever falls outside it.
        if (playerX + 4 >= 0 && playerX - 3 < width && playerY + 4 >= 0 && playerY - 3 < height)
        {
            // The arrow's frame: its heading of the 16, the picture's seven columns each.
            int frame = ((((int)heading & 0x3FF) + 0x20) & 0x3FF) >> 6;
            Blit(pictures.Arrow, frame * ArrowSide, ArrowSide, playerX - 3, playerY - 3, width, height, rgba);
        }

        // An unchanged frame returns the same image rather than a new copy.
        TextureImage? last = resource.Last;
        // An unchanged frame gives back the same instance, so callers can spot no change by
        // reference.
        if (last is not null && last.Width == width && last.Height == height && rgba.AsSpan().SequenceEqual(last.Rgba))
            return last;
        // A copy is kept because the scratch buffer is overwritten on the next frame.
        return resource.Last = new TextureImage(width, height, (byte[])rgba.Clone());
    }

    /// <summary>
    /// Samples the part's pixels over <paramref name="source"/> onto the output by the nearest square, a column each step across
    /// and a row each step down; squares outside the part or not yet seen stay transparent.
    /// </summary>
    static void Pixels(
        AutomapPart part,
        ReadOnlySpan<byte> pixels,
        ReadOnlySpan<ushort> palette,
        ScreenArea source,
        int w,
        int h,
        byte[] rgba)
    {
        // This is the step in source squares per output pixel. For source 0 to 32 over 128 pixels
        // it is 0.25, so each square fills 4 pixels.
        float xFactor = (float)(source.Right - source.Left) / w, yFactor = (float)(source.Bottom - source.Top) / h;
        float y = source.Top;
        for (int my = 0; my < h; my++, y += yFactor)
        {
            // The range test comes before the int cast. The cast truncates toward zero, so -0.5
            // would otherwise read row 0.
            if (y < 0 || part.Height <= y)
                continue;
            float x = source.Left;
            for (int mx = 0; mx < w; mx++, x += xFactor)
            {
                if (x < 0 || part.Width <= x)
                    continue;
                if (part.Seen((int)x, (int)y))
                    Rgb565.Write(palette[pixels[(int)y * part.Width + (int)x]], 0xFF, rgba, (my * w + mx) * 4);
            }
        }
    }

    /// <summary>The picture's frame, its <paramref name="width"/> columns from <paramref name="from"/>, at the window's point, copying only the pixels that are not transparent.</summary>
    static void Blit(RgbPicture p, int from, int width, int x, int y, int w, int h, byte[] rgba)
    {
        for (int j = 0; j < p.Height; j++)
            for (int i = 0; i < width; i++)
            {
                int dx = x + i, dy = y + j;
                int s = (j * p.Width + from + i) * 4;
                // Pixels with zero alpha are skipped, so the window shows through them.
                if (dx >= 0 && dy >= 0 && dx < w && dy < h && p.Rgba[s + 3] != 0)
                    p.Rgba.AsSpan(s, 4).CopyTo(rgba.AsSpan((dy * w + dx) * 4));
            }
    }

    /// <summary>
    /// The note wrapped to <see cref="NoteWidth"/> pixels: leading spaces of a line skipped, a line broken after its last space
    /// when the rest does not fit, and at the fitting length when it holds no space.
    /// </summary>
    public static List<string> Lines(string text, FontMetrics? font)
    {
        List<string> lines = [];
        int start = 0;
        while (start < text.Length)
        {
            while (start < text.Length && text[start] == ' ')
                start++;
            string rest = text[start..];
            int fits = Fit(rest, font);
            if (fits < rest.Length)
            {
                // This backs up to just after the last space that fits, and the space ends the
                // line. For "ab cd" with 4 fitting, back stops at 3, giving "ab " and then "cd".
                int back = fits;
                while (back > 0 && rest[back - 1] != ' ')
                    back--;
                // With no space to break at, the word is cut at the fitting length.
                fits = back > 0 ? back : fits;
            }
            // Zero fitting characters ends the wrap, so a font that fits nothing cannot loop
            // forever.
            if (fits <= 0)
                break;
            lines.Add(rest[..fits]);
            start += fits;
        }
        return lines;
    }

    /// <summary>The number of characters of <paramref name="text"/> a line holds, all of it without a font.</summary>
    static int Fit(string text, FontMetrics? font) => font?.StrMax(text, 0, NoteWidth) ?? text.Length;

    /// <summary>The work resource a window is drawn in, its last frame's image kept while the frame is unchanged.</summary>
    sealed class WindowPictures
    {
        public byte[] Scratch = [];
        public TextureImage? Last;
    }
}
