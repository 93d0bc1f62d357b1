using QUAVIRA.Content.Screens;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Screens;

/// <summary>The pictures behind the automap screen: the direction flags in
/// both states and the arrow.</summary>
/// <param name="FlagsOff">In the colour order: red, green, blue.</param>
/// <param name="FlagsOn">In the same order, with their near-black colour
/// made see-through.</param>
public sealed record AutomapPictures(
    IReadOnlyList<RgbPicture> FlagsOff,
    IReadOnlyList<RgbPicture> FlagsOn,
    RgbPicture Arrow)
{
    /// The flags' colours.
    private static IReadOnlyList<string> Colours { get; } = ["red", "green", "blue"];

    /// Nothing if a picture is missing.
    public static AutomapPictures? Read(IGameFiles files)
    {
        string flag(string c, string state) => $"maps/flag {c} {state}.bmp";
        // All seven files must exist before any is read, and one missing gives null.
        if (!files.Exists("dirarrow.bmp") || Colours.Any(c => !files.Exists(flag(c, "off")) || !files.Exists(flag(c, "on"))))
            return null;
        // Both the off and the on flags pass through Blacked, in Colours order. The arrow does
        // not.
        var off = Colours.Select(c => Blacked(RgbPictureReader.Read(files.Read(flag(c, "off")), flag(c, "off")))).ToList();
        var on = Colours.Select(c => Blacked(RgbPictureReader.Read(files.Read(flag(c, "on")), flag(c, "on")))).ToList();
        return new(off, on, RgbPictureReader.Read(files.Read("dirarrow.bmp"), "dirarrow.bmp", 0xFF00));
    }

    /// Near-black pixels are made see-through.
    private static RgbPicture Blacked(RgbPicture p)
    {
        var rgba = p.Rgba.ToArray();
        for (int i = 0; i < rgba.Length; i += 4)
            if (rgba[i] < 8 && rgba[i + 1] < 4 && rgba[i + 2] < 8) rgba[i + 3] = 0;
        return p with { Rgba = rgba };
    }
}
