using System.Numerics;
using QUAVIRA.HostApi;

namespace QUAVIRA.Host.Common.Gpu;

/// <summary>The starfield QUAVIRA draws behind the world -- 1024 seeded stars on a unit sphere, a
/// brightness each, and that brightness's gradient from the sky's own colour.</summary>
public static class StarField
{
    /// <summary>How many stars are made.</summary>
    public const int Stars = 1024;
    /// <summary>
    /// The brightness steps. Gradient and Index both stop at 31.
    /// </summary>
    public const int Colours = 32;
    public const int MapWidth = 1024, MapHeight = 512;

    /// <summary>A whole turn, in angle units.</summary>
    private const int Turn = 1024;

    /// <summary>The direction a star's two angles name -- x forward, y sideways, and z up.</summary>
    public static Vector3 Direction(int a, int b)
    {
        // Angle units become radians, so 256 is a quarter turn.
        float x = a * MathF.PI * 2 / Turn, y = b * MathF.PI * 2 / Turn;
        return new(MathF.Cos(x) * MathF.Cos(y), MathF.Cos(x) * MathF.Sin(y), MathF.Sin(x));
    }

    /// <summary>The stars for a seed -- two angles and a colour out of 32 brightnesses each.</summary>
    public static IReadOnlyList<(Vector3 Direction, int Colour)> Make(int seed = 1)
    {
        // Seeded, so a seed gives the same sequence and the same field each time.
        Random random = new(seed);
        var stars = new (Vector3, int)[Stars];
        for (int c = 0; c < Stars; c++)
        {
            // The draw order a, b, colour fixes the field, and reordering these calls changes
            // every star for the same seed.
            int a = random.Next(Turn), b = random.Next(Turn);
            stars[c] = (Direction(a, b), random.Next(Colours));
        }
        return stars;
    }

    /// <summary>The position in the starmap a world direction is drawn at -- its yaw across, its
    /// pitch down from the top.</summary>
    public static (float X, float Y) MapPlace(Vector3 direction)
    {
        Vector3 unit = Vector3.Normalize(direction);
        // Atan2 returns (-π, π]; negative yaws are lifted by a turn into [0, 2π).
        float yaw = MathF.Atan2(unit.Z, unit.X);
        // The clamp keeps rounding in Normalize from pushing Asin's argument past 1, which would
        // give NaN.
        float left = yaw + (yaw < 0 ? MathF.PI * 2 : 0), pitch = MathF.Asin(Math.Clamp(unit.Y, -1f, 1f));
        // Straight up maps to row 0 and straight down to 512. Both axes are held just under the
        // map's edge so their integer parts stay in range.
        return (Math.Min(left / (MathF.PI * 2) * MapWidth, MapWidth - 0.001f), Math.Clamp(
            (MathF.PI / 2 - pitch) / MathF.PI * MapHeight, 0f, MapHeight - 0.001f));
    }

    /// <summary>The 1024 by 512 map the stars are drawn from -- each star's pixel holds its place
    /// within that pixel and its colour. <paramref name="lost"/> counts the stars that fell on a pixel
    /// another star already holds.</summary>
    public static byte[] Map(IReadOnlyList<(Vector3 Direction, int Colour)> stars, out int lost)
    {
        byte[] pixels = new byte[MapWidth * MapHeight * 4];
        lost = 0;
        foreach ((Vector3 direction, int colour) in stars)
        {
            (float u, float v) = MapPlace(direction);
            int left = (int)u, top = Math.Min((int)v, MapHeight - 1);
            int o = (top * MapWidth + left % MapWidth) * 4;
            // Non-zero alpha marks a taken pixel. The first star in list order keeps it, and later
            // ones are only counted.
            if (pixels[o + 3] != 0)
            {
                lost++;
                continue;
            }
            (pixels[o], pixels[o + 1], pixels[o + 2], pixels[o + 3])
                = (Inside(u - left), Inside(v - top), (byte)colour, 255);
        }
        return pixels;
    }

    /// <summary>A fraction of a pixel as a byte.</summary>
    private static byte Inside(float fraction) => (byte)Math.Min((int)(fraction * 256), 255);

    /// <summary>The brightness's own colour -- the sky's colour strengthened towards white, each channel
    /// by that share.</summary>
    public static SceneColor Brightest(SceneColor sky, float brightness)
    {
        // Brightness 0 gives the sky channel and 1 gives 255. For example, 100 at 0.5 gives 177,
        // the cast dropping the fraction.
        byte Mix(byte a, int b, float t) => (byte)((b - a) * (double)t + a);
        return new(Mix(sky.R, 255, brightness), Mix(sky.G, 255, brightness), Mix(sky.B, 255, brightness));
    }

    /// <summary>32 colours from the sky's own colour to the brightness's, in fixed-point steps.</summary>
    public static SceneColor Gradient(SceneColor sky, SceneColor brightest, int index)
    {
        // This is a + k(b - a)/32 in 24-bit fixed point: 0 to 64 at k = 16 gives 32. The int sum
        // can pass int's range for bright channels, but its true value stays below 2^32, and >>>
        // reads it unsigned, so the result is exact.
        byte Step(byte a, byte b, int k) => (byte)((a << 24) + k * ((b - a) << 19) >>> 24);
        // Step 31 would stop a thirty-second short, so the last index returns the brightest colour
        // itself.
        return index >= 31 ? brightest : new(Step(sky.R, brightest.R, index),
            Step(sky.G, brightest.G, index), Step(sky.B, brightest.B, index));
    }

    /// <summary>The colour a star actually draws in -- its brightness step from the colour it was drawn
    /// with, dimmed one shade on twinkle frames.</summary>
    public static int Index(int light, int twinkle) => Math.Min(light + twinkle, 31);
}
