using System.Collections.Concurrent;
using System.Text;

namespace QUAVIRA.Launcher;

// What the launcher's screens load, all shipped inside this assembly: the four faces (fonts/) and the art
// (art/: PNG pictures named as the screen asks for them, each with an optional .slice file holding the left,
// top, right and bottom borders it is sliced by). Art that is not shipped is null, and the screen draws its
// stand-in instead.
internal static class Assets
{
    public static TrueTypeFont Text { get; } = Font("DejaVuSerif.ttf");

    public static TrueTypeFont Strong { get; } = Font("DejaVuSerif-Bold.ttf");

    public static TrueTypeFont Italic { get; } = Font("DejaVuSerif-Italic.ttf");

    public static TrueTypeFont Display { get; } = Font("DejaVuSerifCondensed-Bold.ttf");

    // Each picture is read once, on first use; a missing one is remembered as null.
    private static readonly ConcurrentDictionary<string, Image?> Pictures = new();

    public static Image? Art(string name) =>
        Pictures.GetOrAdd(name, _ => Bytes("art." + name + ".png") is { } png ? Png.Read(png) : null);

    public static (int Left, int Top, int Right, int Bottom)? Slice(string name)
    {
        if (Bytes("art." + name + ".slice") is not { } file) return null;
        // Four whole numbers, apart by blanks or commas.
        var sizes = Encoding.ASCII.GetString(file)
            .Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        return (sizes[0], sizes[1], sizes[2], sizes[3]);
    }

    private static TrueTypeFont Font(string file) =>
        new(Bytes(file) ?? throw new FileNotFoundException("the font " + file + " is not embedded"));

    // A resource of this assembly, under its namespace prefix; null when it is not shipped.
    private static byte[]? Bytes(string name)
    {
        using var stream = typeof(Assets).Assembly.GetManifestResourceStream("QUAVIRA.Launcher." + name);
        if (stream is null) return null;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }
}
