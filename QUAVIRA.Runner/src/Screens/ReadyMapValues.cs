using System;
using System.Collections.Generic;
using QUAVIRA.Content.Maps;
using QUAVIRA.Content.Screens;
using QUAVIRA.Core.Automap;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// The small automap picture: an outline, the seen cells of the level, the radar dots and the heading arrow.
/// </summary>
internal static class ReadyMapValues
{
    public const int Left = 12;
    public const int Top = 352;
    public const int Width = 76;
    public const int Height = 68;
    public const int MapWidth = 74;
    public const int MapHeight = 66;
    private const int ArrowX = 35;
    private const int ArrowY = 31;
    private const int ArrowSide = 7;
    private const ushort White = 65535;
    private const ushort Red = 63488;

    /// <summary>
    /// One RGBA pixel, copied onto every pixel of the one-pixel border.
    /// </summary>
    private static ReadOnlySpan<byte> Outline => new byte[] { 41, 32, 8, 255 };

    /// <summary>
    /// The picture: its outline, the seen cells around the view, the dots and the arrow for the heading.
    /// </summary>
    public static TextureImage Image(LevelAutomap? map, LevelMapFile? file, AutomapPictures? pictures, float heading,
        IReadOnlyList<RadarDot> dots)
    {
        // 76 × 68 pixels × 4 bytes = 20672 bytes, all zero, alpha included, until something is
        // drawn over them.
        byte[] rgba = new byte[Width * Height * 4];
        for (int i = 0; i < Width; i++)
        {
            Outline.CopyTo(rgba.AsSpan(i * 4));
            Outline.CopyTo(rgba.AsSpan((Height - 1) * Width * 4 + i * 4));
        }

        for (int j = 0; j < Height; j++)
        {
            Outline.CopyTo(rgba.AsSpan(j * Width * 4));
            Outline.CopyTo(rgba.AsSpan((j * Width + Width - 1) * 4));
        }

        if (map?.CurrentPart is { } part && file is not null)
        {
            // 37 and 33 are half of MapWidth and MapHeight, so the view cell lands in the middle
            // of the 74 × 66 map.
            Seen(part, file.Pixels(map.Current), file.Palette(map.Current), map.ViewX - 37, map.ViewY - 33, rgba);
        }

        foreach (RadarDot dot in dots)
        {
            // The +1 on each axis steps past the outline, so dot (0, 0) sits on the first inner
            // pixel.
            Rgb565.Write(dot.Creature ? Red : White, 255, rgba, ((dot.Y + 1) * Width + (dot.X + 1)) * 4);
        }

        if (pictures is not null)
        {
            // The heading is masked to 0..1023, and adding 32 rounds it to the nearest of 16
            // frames of 64 each. For example, 100 becomes 132, which gives frame 2, and 1000
            // becomes 1032, wraps to 8, and gives frame 0.
            int frame = (((int)heading & 1023) + 32 & 1023) >> 6;
            Arrow(pictures.Arrow, frame, rgba);
        }

        return new TextureImage(Width, Height, rgba);
    }

    /// <summary>The seen cells of the part from the given corner, in the level's palette, inside the outline.</summary>
    private static void Seen(AutomapPart part, ReadOnlySpan<byte> pixels, ReadOnlySpan<ushort> palette, int fromX, int fromY, byte[] rgba)
    {
        for (int j = 0; j < MapHeight; j++)
        {
            for (int i = 0; i < MapWidth; i++)
            {
                int x = fromX + i, y = fromY + j;
                if (x >= 0 && y >= 0 && x < part.Width && y < part.Height && part.Seen(x, y))
                {
                    // This uses the same +1 as the dots, to stay inside the outline.
                    Rgb565.Write(palette[pixels[y * part.Width + x]], 255, rgba, ((j + 1) * Width + i + 1) * 4);
                }
            }
        }
    }

    /// <summary>The arrow frame for the heading, copied wherever its alpha is not zero.</summary>
    private static void Arrow(RgbPicture picture, int frame, byte[] rgba)
    {
        // The arrow picture holds its frames side by side, 7 pixels wide each, so frame f starts
        // at column f × 7. Its centre (38, 34) is the map's centre plus the outline.
        for (int j = 0; j < ArrowSide && j < picture.Height; j++)
        {
            for (int i = 0; i < ArrowSide; i++)
            {
                int at = (j * picture.Width + frame * ArrowSide + i) * 4;
                // Pixels with zero alpha leave the map underneath showing.
                if (picture.Rgba[at + 3] != 0)
                {
                    picture.Rgba.AsSpan(at, 4).CopyTo(rgba.AsSpan(((ArrowY + j) * Width + ArrowX + i) * 4));
                }
            }
        }
    }
}
