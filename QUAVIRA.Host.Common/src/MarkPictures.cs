namespace QUAVIRA.Host.Common;

/// <summary>Cuts the picture around a marked spot out of what was on screen.</summary>
internal static class MarkPictures
{
    public const int CropSize = 96;

    /// <summary>The picture around the spot at the given fractions of the frame, with a
    /// crosshair drawn on the spot, as a PNG.</summary>
    public static byte[] Crop(byte[] rgba, int width, int height, double fractionX, double fractionY)
    {
        // The size never exceeds the frame's smaller side, so width - size and height - size stay
        // non-negative; 1280x720 gives 96 and 80x60 gives 60.
        var size = Math.Min(CropSize, Math.Min(width, height));
        var x = (int)(fractionX * width);
        var y = (int)(fractionY * height);
        // The window is centred on the spot, then clamped inside the frame; a spot at x=10 gives
        // x=0.
        x = Math.Clamp(x - size / 2, 0, width - size);
        y = Math.Clamp(y - size / 2, 0, height - size);
        var crop = new byte[size * size * 4];
        for (var row = 0; row < size; row++)
            Buffer.BlockCopy(rgba, ((y + row) * width + x) * 4, crop, row * size * 4, size * 4);

        const int cross = 3;
        // The cross is placed relative to the crop, so near a frame edge it sits off-centre rather
        // than being moved.
        var cropX = Math.Clamp((int)(fractionX * width) - x, 0, size - 1);
        var cropY = Math.Clamp((int)(fractionY * height) - y, 0, size - 1);
        for (var d = -cross; d <= cross; d++) { Plot(crop, size, cropX + d, cropY); Plot(crop, size, cropX, cropY + d); }
        return PngWriter.Encode(size, size, crop);
    }

    private static void Plot(byte[] rgba, int size, int x, int y)
    {
        // Arm points falling outside the crop are dropped, so a cross at the edge is cut short.
        if (x < 0 || y < 0 || x >= size || y >= size) return;
        var i = (y * size + x) * 4;
        rgba[i] = 255; rgba[i + 1] = 60; rgba[i + 2] = 40; rgba[i + 3] = 255;
    }
}
