using QUAVIRA.Content;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Screens;
using QUAVIRA.Content.Text;
using QUAVIRA.Content.Textures;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Runner.Assets;

/// <summary>
/// The game's interface assets, loaded from the game folder and cached, so each file is read and decoded once.
/// A file that is missing or that the decoders can't make sense of is recorded in <see cref="Problems"/> rather
/// than thrown.
/// </summary>
public sealed class InterfaceAssets(IGameFiles files)
{
    /// <summary>The exe the item icon tables are read from.</summary>
    private const string ExeName = "deep6.exe";
    private readonly Dictionary<string, TextureImage> _pictures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FontImage> _fonts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PointerImage> _pointers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TownPanorama> _panoramas = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _problems = [];
    private IReadOnlyList<string>? _iconNames;
    private IReadOnlyList<string>? _dragIconNames;
    private IReadOnlyList<IconSize>? _iconSizes;

    /// <summary>The problems met while loading, missing files and files that couldn't be decoded, in the order met.</summary>
    public IReadOnlyList<string> Problems => _problems;

    /// <summary>Whether a file is in the game folder.</summary>
    public bool Exists(string path) => files.Exists(path);

    /// <summary>A picture from the game folder, cached per path and mask; the mask is handed to the picture reader.</summary>
    public TextureImage? Picture(string path, int? mask = null)
    {
        // The mask joins the key as six hex digits, so one file read with different masks is
        // cached separately; mask 0x00FF00 gives "path#00FF00".
        string key = mask is { } value ? $"{path}#{value:X6}" : path;
        if (_pictures.TryGetValue(key, out TextureImage? image))
        {
            return image;
        }

        image = Load(path, bytes =>
        {
            RgbPicture picture = RgbPictureReader.Read(bytes, path, mask);
            return new TextureImage(picture.Width, picture.Height, picture.Rgba);
        });
        // A failed load is cached as null too, so its problem is recorded once and the file is not
        // read again.
        _pictures[key] = image;
        return image;
    }

    /// <summary>A font laid out as a strip atlas, cached per font and palette; the palette file, when given,
    /// supplies the shade colours.</summary>
    public FontImage? Font(string path, string? palette = null)
    {
        string key = path + "|" + palette;
        if (_fonts.TryGetValue(key, out FontImage? image))
        {
            return image;
        }
        // The palette is not cached on its own; a missing palette leaves shades null, so the font
        // falls back to the grey ramp.
        ShadeTable? shades = palette == null ? null : Load(palette, bytes => ShadeTableReader.Parse(bytes));
        image = Load(path, bytes => Strip(FontGlyphReader.Read(bytes, path), shades));
        _fonts[key] = image;
        return image;
    }

    /// <summary>One frame of a town panorama, cached per frame. A panorama that fails to render a frame is
    /// recorded and dropped, so later frames of it come back null.</summary>
    public TextureImage? Panorama(string path, int frame)
    {
        string key = $"{path}@{frame}";
        if (_pictures.TryGetValue(key, out TextureImage? image))
        {
            return image;
        }
        if (!_panoramas.TryGetValue(path, out TownPanorama? panorama))
        {
            // A file that fails to load is stored as null, so later frames skip reading it again.
            panorama = Load(path, bytes => new TownPanorama(bytes, path));
            _panoramas[path] = panorama;
        }
        try
        {
            image = panorama == null ? null : new TextureImage(440, 374, panorama.View(frame));
        }
        catch (ContentFormatException ex)
        {
            _problems.Add(ex.Message);
            // Replacing the panorama with null makes every later frame of this path come back null
            // without rendering it again.
            _panoramas[path] = null!;
        }
        // The failed frame is cached as null as well, so it is not retried.
        _pictures[key] = image!;
        return image;
    }

    /// <summary>Decodes a picture from raw file bytes. Returns the failure as text rather than throwing, so the
    /// caller can name the problem on the spot.</summary>
    public static TextureImage? SkinImage(byte[] file, int? mask, out string problem)
    {
        problem = "";
        try
        {
            RgbPicture image = RgbPictureReader.Read(file, "skin image", mask);
            return new TextureImage(image.Width, image.Height, image.Rgba);
        }
        catch (ContentFormatException ex)
        {
            problem = ex.Message;
            return null;
        }
    }

    /// <summary>A mouse pointer: its picture loaded with a green mask, with the hotspot, frame size and steps
    /// taken from the pointer file.</summary>
    public PointerImage? Pointer(string path)
    {
        if (_pointers.TryGetValue(path, out PointerImage? pointer))
        {
            return pointer;
        }
        PointerFile? file = Load(path, bytes => PointerReader.Read(bytes, path));
        // Going through Picture caches the masked picture, so pointers naming the same picture
        // share one image.
        TextureImage? image = file == null ? null : Picture(file.Picture, mask: 0x00FF00);
        pointer = file == null || image == null ? null : new PointerImage(image, file.HotX, file.HotY,
            file.FrameWidth, file.FrameHeight, file.Steps);
        _pointers[path] = pointer;
        return pointer;
    }

    /// <summary>A picture with only the pixels whose mask value is listed left visible; null when the mask's
    /// size doesn't match the picture's.</summary>
    public TextureImage? MaskedPicture(string path, string maskPath, IReadOnlyCollection<int> values)
    {
        // The values are sorted, so {3, 1} and {1, 3} both give "path|mask|1,3" and share an
        // entry.
        string key = $"{path}|{maskPath}|{string.Join(',', values.Order())}";
        if (_pictures.TryGetValue(key, out TextureImage? image))
        {
            return image;
        }
        TextureImage? picture = Picture(path);
        IndexedPicture? mask = Load(maskPath, bytes => IndexedPictureReader.Read(bytes, maskPath));
        image = null;
        if (picture != null && mask != null && mask.Width == picture.Width && mask.Height == picture.Height)
        {
            // Copies the bytes so the cached unmasked picture stays unchanged.
            byte[] rgba = [.. picture.Rgba];
            for (int index = 0; index < mask.Pixels.Length; index++)
            {
                // Only alpha changes; listed values keep the picture's own alpha, all others
                // become fully transparent.
                rgba[4 * index + 3] = values.Contains(mask.Pixels[index]) ? rgba[4 * index + 3] : (byte)0;
            }
            image = new TextureImage(picture.Width, picture.Height, rgba);
        }
        _pictures[key] = image;
        return image;
    }

    /// <summary>The name of an item's icon, from the exe's tables; null when the index is out of range.</summary>
    public string? ItemIconName(int icon)
    {
        // Loaded once; a missing or bad exe leaves an empty list, so every index is out of range
        // and the exe is not read again.
        _iconNames ??= Load(ExeName, bytes =>
            ItemExeTables.IconNames(ExeImage.Open(bytes))) ?? [];
        // The unsigned cast sends negative indexes out of range too: -1 becomes 4294967295.
        return (uint)icon < (uint)_iconNames.Count ? _iconNames[icon] : null;
    }

    /// <summary>The name of an item's drag icon, from the exe's tables; null when the index is out of range.</summary>
    public string? DragIconName(int icon)
    {
        _dragIconNames ??= Load(ExeName, bytes =>
            ItemExeTables.DragIconNames(ExeImage.Open(bytes))) ?? [];
        return (uint)icon < (uint)_dragIconNames.Count ? _dragIconNames[icon] : null;
    }

    /// <summary>How many inventory cells an item of this icon takes, from the exe's icon sizes, at least one
    /// each way; 1x1 when the index is out of range.</summary>
    public (int widthCells, int heightCells) ItemIconCells(int icon)
    {
        _iconSizes ??= Load(ExeName, bytes =>
            ItemExeTables.IconSizes(ExeImage.Open(bytes))) ?? [];
        if ((uint)icon >= (uint)_iconSizes.Count)
        {
            return (1, 1);
        }
        // Zero or negative sizes are raised to one cell.
        return (Math.Max(1, (int)_iconSizes[icon].Width), Math.Max(1, (int)_iconSizes[icon].Height));
    }

    /// <summary>Reads and parses one game file, recording a missing or undecodable file in
    /// <see cref="Problems"/> instead of throwing.</summary>
    private T? Load<T>(string path, Func<byte[], T> read)
        where T : class
    {
        if (!files.Exists(path))
        {
            _problems.Add(path + ": not in the game folder");
            return null;
        }
        try
        {
            return read(files.Read(path));
        }
        catch (ContentFormatException ex)
        {
            // Only ContentFormatException is caught; any other exception from reading or parsing
            // reaches the caller.
            _problems.Add(ex.Message);
            return null;
        }
    }

    /// <summary>A strip font: the glyphs laid out in one row with a pixel between them. Solid fonts draw white
    /// and put their 255 pixels on a separate shadow image; the others take their colours from the shade table
    /// or, without one, from a grey ramp.</summary>
    private static FontImage Strip(GameFont font, ShadeTable? shades)
    {
        const int Gap = 1;
        int count = font.Glyphs.Count;
        int[] lefts = new int[count];
        int[] widths = new int[count];
        // Starting at 1 leaves a one-pixel margin before the first glyph; widths 3 and 5 give
        // lefts 1 and 5 and a strip 11 pixels wide.
        int cx = 1;
        for (int index = 0; index < count; index++)
        {
            (lefts[index], widths[index]) = (cx, font.Glyphs[index].Width);
            cx += font.Glyphs[index].Width + Gap;
        }
        var rgba = new byte[cx * font.Height * 4];
        // The shadow has the same size and layout as the glyph image.
        byte[]? shadow = font.Kind == FontGlyphKind.OnePlane ? new byte[rgba.Length] : null;
        for (int index = 0; index < count; index++)
        {
            FontGlyph glyph = font.Glyphs[index];
            for (int y = 0; y < font.Height; y++)
            {
                for (int x = 0; x < glyph.Width; x++)
                {
                    byte value = glyph.Pixels[(y * glyph.Width) + x];
                    int i = ((y * cx) + lefts[index] + x) * 4;
                    // 0 is always transparent; in compressed fonts 255 is too, and in solid fonts
                    // 255 goes only to the shadow.
                    if (shadow != null && value == 255)
                    {
                        (shadow[i], shadow[i + 1], shadow[i + 2], shadow[i + 3]) = (255, 255, 255, 255);
                    }
                    else if (value != 0 && (font.Kind != FontGlyphKind.Colour || value != 255))
                    {
                        if (font.Kind == FontGlyphKind.OnePlane)
                        {
                            (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = (255, 255, 255, 255);
                        }
                        else if (shades != null)
                        {
                            Rgb565.Write(shades.Color(31, value), 255, rgba, i);
                        }
                        else
                        {
                            // Higher values are darker: 1 gives 251, and 64 or more clamps to
                            // black.
                            byte shade = (byte)Math.Clamp(255 - value * 4, 0, 255);
                            (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = (shade, shade, shade, 255);
                        }
                    }
                }
            }
        }
        return new FontImage(new TextureImage(cx, font.Height, rgba), lefts, widths, font.Height, font.Spacing)
        { Shadow = shadow == null ? null : new TextureImage(cx, font.Height, shadow) };
    }
}
