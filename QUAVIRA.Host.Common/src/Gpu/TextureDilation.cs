using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Gpu;

/// <summary>The colours a texture's transparent texels are filled with, before its alpha is dropped.</summary>
internal static class TextureDilation
{
    /// <summary>Each transparent texel is given the average colour of its opaque neighbours, wrapping
    /// at the edges, or else the average of all opaque texels -- a filtered texture's edges blend in
    /// the colours of the transparent texels beside them, which would otherwise darken it.</summary>
    public static byte[] Of(TextureImage image)
    {
        byte[] pixels = image.Rgba;
        bool transparent = false;
        // The scan stops at the first zero alpha, since only whether any texel is transparent
        // matters.
        for (int i = 3; i < pixels.Length && !transparent; transparent = pixels[i] == 0, i += 4)
        {
        }
        if (!transparent)
        {
            // When nothing is transparent this returns the image's own array, not a copy.
            return pixels;
        }
        int width = image.Width, height = image.Height;
        // Neighbours are read from the original, so filled texels never feed one another. The fill
        // reaches one texel past the opaque ones, and texels farther out take the average.
        byte[] dilated = (byte[])pixels.Clone();
        // Long keeps the sums over large images from overflowing.
        long totalR = 0, totalG = 0, totalB = 0;
        long opaqueCount = 0;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            if (pixels[i + 3] != 0)
            {
                totalR += pixels[i];
                totalG += pixels[i + 1];
                totalB += pixels[i + 2];
                opaqueCount++;
            }
        }
        (byte R, byte G, byte B) average = opaqueCount > 0
            ? ((byte)(totalR / opaqueCount), (byte)(totalG / opaqueCount), (byte)(totalB / opaqueCount))
            : ((byte)0, (byte)0, (byte)0);
        // If no texel is opaque, the average is black.
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4;
                if (pixels[o + 3] != 0)
                {
                    continue;
                }
                // Only colour is written, so alpha stays zero in the result.
                long r = 0, g = 0, b = 0;
                int count = 0;
                for (int ny = -1; ny <= 1; ny++)
                {
                    for (int nx = -1; nx <= 1; nx++)
                    {
                        // Adding width and height makes -1 wrap to the far edge before the modulo.
                        // The centre texel is transparent, so it never counts.
                        int px = (x + nx + width) % width, py = (y + ny + height) % height;
                        int n = (py * width + px) * 4;
                        if (pixels[n + 3] != 0)
                        {
                            r += pixels[n];
                            g += pixels[n + 1];
                            b += pixels[n + 2];
                            count++;
                        }
                    }
                }
                (dilated[o], dilated[o + 1], dilated[o + 2]) = count > 0
                    ? ((byte)(r / count), (byte)(g / count), (byte)(b / count)) : average;
            }
        }
        return dilated;
    }
}
