using System.Globalization;

using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>The skin painted: its pictures and fonts loaded from the game folder, each once,
/// each missing one noted and passed over. A host panel asks here and paints only what comes
/// back.</summary>
internal sealed class SkinPictures(Skin skin, InterfaceAssets game)
{
    /// <summary>The colour of the dark plate drawn behind an item.</summary>
    private static readonly (byte R, byte G, byte B) ShadeColour = (66, 48, 16);

    /// <summary>The colour of the ghost tile a slot with no icon is drawn as, laid out in a
    /// checkerboard.</summary>
    private static readonly (byte R, byte G, byte B) GhostColour = (139, 141, 139);

    /// <summary>The placeholders a picture's file can hold: the item icon's name or the drag
    /// icon's name for the given number.</summary>
    private const string IconName = "{icon}";
    private const string DragIconName = "{dragicon}";

    private readonly Dictionary<string, SkinImage> _pictures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FontImage> _fonts = new(StringComparer.OrdinalIgnoreCase);
    // What each loaded font is asked for by, so a prebuilt widget can take
    // its way of being drawn rather than rebuilding one.
    private readonly Dictionary<FontImage, string> _keys = new(ReferenceEqualityComparer.Instance);
    // The replacement pictures, by the resolved file; an unreadable one read once too.
    private readonly Dictionary<string, TextureImage> _images = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missing = new(StringComparer.OrdinalIgnoreCase);
    // A draw makes no pictures, so the shade behind a masked item, and the ghost a panel
    // with no icon draws, are decoded once each.
    private readonly Dictionary<SkinImage, SkinImage> _shades = [];
    private readonly Dictionary<(int Width, int Height), SkinImage> _ghosts = [];

    /// <summary>Every picture and font the skin asked for and the game folder didn't have.</summary>
    public List<string> Missing { get; } = [];

    /// <summary>Whether each one not there is written to the console as it is found.</summary>
    public bool Report { get; init; } = true;

    /// <summary>The skin whose pictures and fonts are loaded.</summary>
    public Skin Skin { get; } = skin;

    /// <summary>The ghost tile a panel with no icon draws at one size (<see cref="GhostColour"/>).
    /// Decoded once per size.</summary>
    public SkinImage Ghost(int width, int height)
    {
        if (!_ghosts.TryGetValue((width, height), out var ghost))
        {
            // A negative size gives an empty tile, but the cache still keys it by the size asked
            // for.
            var rgba = new byte[Math.Max(0, width) * Math.Max(0, height) * 4];
            // Because & binds looser than minus, (height - 1 - row) & 1 sets where each row
            // starts. With height 3, rows 0 and 2 start at column 0 and row 1 at column 1, so the
            // bottom row always starts lit.
            for (var row = 0; row < height; row++)
            {
                // Every second pixel, shifted by one on each row, counted from the bottom.
                for (var col = height - 1 - row & 1; col < width; col += 2)
                {
                    var at = (row * width + col) * 4;
                    (rgba[at], rgba[at + 1], rgba[at + 2], rgba[at + 3]) =
                        (GhostColour.R, GhostColour.G, GhostColour.B, 255);
                }
            }
            ghost = new SkinImage(new TextureImage(Math.Max(0, width), Math.Max(0, height), rgba),
                0, 0, Math.Max(0, width), Math.Max(0, height));
            _ghosts[(width, height)] = ghost;
        }
        return ghost;
    }

    /// <summary>An item's plate: its own icon, grown by one on each side, in its alpha (255
    /// where it's there, 0 elsewhere), in <see cref="ShadeColour"/>.</summary>
    public SkinImage Shade(SkinImage icon)
    {
        if (_shades.TryGetValue(icon, out var shade)) return shade;
        int w = icon.Width + 2, h = icon.Height + 2;
        var rgba = new byte[w * h * 4];
        for (var y = 0; y < icon.Height; y++)
            for (var x = 0; x < icon.Width; x++)
            {
                // Only the alpha byte is read, and any alpha above 0 counts as there.
                if (icon.Image.Rgba[((icon.Y + y) * icon.Image.Width + icon.X + x) * 4 + 3] == 0) continue;
                for (var i = 0; i < 9; i++)
                {
                    // Each opaque pixel stamps a 3×3 block centred one right and one down of its
                    // own place, so the plate reaches one pixel past the icon on every side. A
                    // 10×8 icon gives a 12×10 plate.
                    var to = ((y + (i / 3)) * w + x + (i % 3)) * 4;
                    (rgba[to], rgba[to + 1], rgba[to + 2], rgba[to + 3]) =
                        (ShadeColour.R, ShadeColour.G, ShadeColour.B, 255);
                }
            }
        shade = new SkinImage(new TextureImage(w, h, rgba), 0, 0, w, h) { OffsetY = icon.OffsetY };
        _shades[icon] = shade;
        return shade;
    }

    /// <summary>The picture of <paramref name="key"/>, the item <paramref name="number"/> of
    /// an icon picture (whose file holds a <c>{icon}</c> placeholder), and the movie a
    /// <paramref name="frame"/> of one; null for an empty key or a missing file.</summary>
    public SkinImage? Picture(string key, int number = 0, int frame = 0)
    {
        // An empty key is no request, so it is not noted as missing.
        if (key.Length == 0) return null;
        if (!skin.Pictures.TryGetValue(key, out var source))
        {
            Miss(key, "no picture of that key in the skin");
            return null;
        }
        var file = IconFile(source.File, key, number);
        if (file is null) return null;
        if (file != source.File)
        {
            // The item has no icon of its own; its number's cells, on the game's icon grid,
            // are what it's drawn as, the pictures at this size.
            if (source.CellsFallback.Length > 0 && !game.Exists(file))
            {
                var (cols, rows) = game.ItemIconCells(number);
                var fallback = Picture(source.CellsFallback, number);
                // Each icon grid cell is drawn 27 pixels square, so an item of 2×3 cells is drawn
                // at 54×81.
                return fallback is null ? null : fallback with { DrawSize = (cols * 27, rows * 27) };
            }
        }
        else if (file.Contains('{'))
        {
            // This is reached when IconFile left the file as it was. Its brace hole is given the
            // number itself.
            file = string.Format(CultureInfo.InvariantCulture, file, number);
        }
        if (source.Movie)
        {
            // A panorama film: the requested frame, not cached.
            var panorama = game.Panorama(file, frame);
            // The miss is keyed by the file, so a film asked for on every frame is noted once.
            if (panorama is null) Miss(key + "|" + file, file + " not in the game folder or not a panorama movie");
            return panorama is null ? null : Part(source, panorama);
        }
        if (source.MaskFile.Length > 0)
        {
            // The mask values whose bits the number has, combined
            // (InterfaceAssets.MaskedPicture).
            var bits = source.MaskValues.Where((_, bit) => (number & (1 << bit)) != 0).ToArray();
            // Bit i of the number picks MaskValues[i], so number 5 passes the first and third
            // values.
            var masked = game.MaskedPicture(file, source.MaskFile, bits);
            if (masked is null) Miss(key + "|" + file, file + " or " + source.MaskFile + " not in the game folder or not pictures of one size");
            return masked is null ? null : Part(source, masked);
        }
        // A picture is one of the game's frames or the skin's own file; a failed load is
        // recorded as null too, so a missing picture is asked for once, not again each frame.
        var fileKey = key + "|" + file;
        // The key holds both the key and the resolved file, so each icon number of one key is
        // cached apart.
        if (!_pictures.TryGetValue(fileKey, out var picture))
        {
            var replaced = source.Image.Length > 0 ? Replacement(source)
                : source.Pointer ? game.Pointer(file)?.Picture
                : game.Picture(file, source.MaskColour);
            picture = replaced is null ? null : Part(source, replaced);
            _pictures[fileKey] = picture;
            if (picture is null)
                Miss(fileKey, source.Image.Length > 0 ? source.Image + " not readable"
                    : file + " not in the game folder or not a picture");
        }
        if (source.Bottom && picture is { } whole)
        {
            // The number's count of rows from the bottom of the picture.
            var count = int.Clamp(number, 0, whole.Height);
            // With a 40-row picture and number 10, the slice starts 30 rows down, is 10 rows high
            // and is offset by 30, so it stays where it sits in the whole. A count of 0 draws
            // nothing.
            return count == 0 ? null : whole with { Y = whole.Y + whole.Height - count, Height = count, OffsetY = whole.Height - count };
        }
        return picture;
    }

    /// <summary>The font of <paramref name="key"/>, read once; null for an empty key or a
    /// font file the game folder has not.</summary>
    public FontImage? Font(string key)
    {
        if (key.Length == 0) return null;
        if (!_fonts.TryGetValue(key, out var font))
        {
            font = skin.Fonts.TryGetValue(key, out var source)
                ? game.Font(source.File, source.Palette.Length > 0 ? source.Palette : null)
                : null;
            _fonts[key] = font;
            // Only loaded fonts are mapped back, so a failed font is cached as null in _fonts
            // alone.
            if (font is not null) _keys[font] = key;
            if (font is null)
                Miss("font " + key, source is null ? "no font of that key in the skin"
                    : source.File + " not in the game folder or not a font");
        }
        return font;
    }

    /// <summary>The key a font was loaded by here; null for one loaded elsewhere.</summary>
    public string? KeyOf(FontImage font) => _keys.GetValueOrDefault(font);

    /// <summary>The cursor of <paramref name="name"/>, the skin's own, or else the skin's
    /// default pointer (<see cref="InterfaceAssets.Pointer"/>).</summary>
    public PointerImage? Pointer(string name = "")
    {
        // A named cursor that fails falls through to the default pointer, and its failure is still
        // noted.
        if (name.Length > 0 && skin.Pointers.TryGetValue(name, out var bound)
            && PointerOf(bound) is { } own) return own;
        // An empty default pointer gives null without a note.
        return skin.Pointer.Length == 0 ? null : PointerOf(skin.Pointer);
    }

    /// <summary>The name of the key's file to fetch: <paramref name="file"/> with its icon
    /// placeholder given the number's name, <paramref name="file"/> itself when it has none,
    /// and null when the number has no such item (written up once).</summary>
    private string? IconFile(string file, string key, int number)
    {
        // {icon} is tested first, so a file holding both placeholders only has {icon} filled in.
        var (placeholder, what, path) = file.Contains(IconName) ? (IconName, "icon", (Func<int, string?>?)game.ItemIconName)
            : file.Contains(DragIconName) ? (DragIconName, "drag icon", (Func<int, string?>?)game.DragIconName)
            : ("", "", null);
        if (path is null) return file;
        var name = path(number);
        if (name is null)
        {
            // The number is part of the key, so each missing number is noted once for each key.
            Miss($"{key}|{what} {number}", $"no such {what} in the game's {what} table");
            return null;
        }
        return file.Replace(placeholder, name);
    }

    /// <summary>The replacement picture of a source, the skin's own file read once; null and
    /// written up if it isn't readable.</summary>
    private TextureImage? Replacement(PictureSource source)
    {
        var path = Path.Combine(source.Folder, source.Image);
        if (!_images.TryGetValue(path, out var image))
        {
            image = null;
            try
            {
                image = InterfaceAssets.SkinImage(File.ReadAllBytes(path), source.MaskColour, out var why);
                // The miss is noted under the image's own name rather than its path, so one name
                // in two folders is noted once.
                if (image is null) Miss(source.Image, why!);
            }
            catch (IOException e)
            {
                Miss(source.Image, e.Message);
            }
            _images[path] = image;
        }
        return image;
    }

    /// <summary>Notes a picture or font the folder did not have, once; the plain copy the
    /// host falls back on is drawn instead.</summary>
    private void Miss(string what, string why)
    {
        // For each name, only the first reason given is kept.
        if (!_missing.Add(what)) return;
        Missing.Add(what + ": " + why);
        if (Report) Console.WriteLine("skin " + skin.Name + ": " + what + ": " + why + "; drawn plain");
    }

    /// <summary>A picture's own box of its image, at its offset; whole if it has none. A
    /// box off the image clips.</summary>
    private static SkinImage Part(PictureSource source, TextureImage image)
    {
        if (source.Width <= 0) return new SkinImage(image, 0, 0, image.Width, image.Height);
        // The box is clamped into the image. A 100-wide image with X 90 and Width 20 gives a box
        // 10 wide, and an X past the edge gives width 0.
        var x = int.Clamp(source.X, 0, image.Width);
        var y = int.Clamp(source.Y, 0, image.Height);
        return new SkinImage(image, x, y, Math.Min(source.Width, image.Width - x),
            Math.Min(source.Height, image.Height - y));
    }

    /// <summary>The cursor of a picture key's file (<see cref="InterfaceAssets.Pointer"/>);
    /// null and written up if the key or the file is missing.</summary>
    private PointerImage? PointerOf(string key)
    {
        if (!skin.Pictures.TryGetValue(key, out var source))
        {
            Miss(key, "no picture of that key in the skin");
            return null;
        }
        var pointer = game.Pointer(source.File);
        if (pointer is null) Miss(key, source.File + " not in the game folder or not a pointer");
        return pointer;
    }
}
