using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// One movie frame on the window: black around the image, which keeps its own aspect -
/// integer-stepped at the sharp setting, fitted smoothly at every other one.
/// </summary>
internal static class MoviePainter
{
    public static void Paint(ICanvas canvas, int pixelsPerCanvas, TextureImage picture,
        UiScaling scaling)
    {
        canvas.Clear((0, 0, 0));
        // Sharp picks a whole multiple in device pixels, never below 1 even if the picture then
        // overflows: a 640x360 canvas at 2 pixels each with a 320x180 frame gives 4, so 2 canvas
        // units per pixel.
        float scale = scaling == UiScaling.Sharp
            ? Math.Max(1, Math.Min(
                canvas.Width * pixelsPerCanvas / picture.Width,
                canvas.Height * pixelsPerCanvas / picture.Height))
                / (float)pixelsPerCanvas
            : Math.Min((float)canvas.Width / picture.Width,
                (float)canvas.Height / picture.Height);
        // Centred; left and top go negative when the picture is larger than the window.
        float left = (canvas.Width - picture.Width * scale) / 2f;
        float top = (canvas.Height - picture.Height * scale) / 2f;
        canvas.Frame(picture, left, top, left + picture.Width * scale,
            top + picture.Height * scale, UiPlacement.SamplingOf(scaling));
    }
}
