namespace QUAVIRA.Host.Common.Shots;

/// <summary>A picture of the gallery: three bytes a pixel, red, green and blue, rows in order.</summary>
internal sealed record ShotPicture(int Width, int Height, byte[] Rgb)
{
    /// <summary>A picture of one colour all over.</summary>
    public static ShotPicture Filled(int width, int height, byte red, byte green, byte blue)
    {
        var rgb = new byte[width * height * 3];
        for (int at = 0; at < rgb.Length; at += 3)
            (rgb[at], rgb[at + 1], rgb[at + 2]) = (red, green, blue);
        return new ShotPicture(width, height, rgb);
    }
}
