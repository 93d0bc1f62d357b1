using System;
using System.Collections.Generic;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Launcher;

/// <summary>Draws the launcher's screen without a window, for remote playing and for test pictures.</summary>
public static class LauncherPicture
{
    public static IReadOnlyList<string> Pages => LauncherModel.Pages;

    /// <summary>
    /// Renders before the first input and after each one, so every step is drawn.
    /// </summary>
    public static uint [] Draw(LauncherContext context, int width, int height, params LauncherInput [] inputs)
    {
        var model = new LauncherModel(context);

        // A surface with no window, the same size as the canvas.
        var screen = new LauncherScreen(model, context, new DrawingOnly(width, height));

        var canvas = new Canvas(width, height);

        screen.Render(canvas);

        foreach (var input in inputs)
        {
            if (screen.Handle(input) is not null)
            {
                break; // Playing, or cancelling, would leave nothing to see.
            }

            screen.Render(canvas);
        }

        // After a break, this redraws the state the choosing input left behind.
        screen.Render(canvas);

        return canvas.Pixels;
    }

    /// <summary>
    /// A surface that only has a size, because the picture is drawn without a window.
    /// </summary>
    private sealed class DrawingOnly(int width, int height) : ILauncherSurface
    {
        public (int Width, int Height) Size { get; } = (width, height);

        public void Present(ReadOnlySpan<uint> pixels)
        {
        }

        /// <summary>
        /// Any wait ends in a close request, so a loop over this surface stops.
        /// </summary>
        public IReadOnlyList<LauncherInput> Wait() => [new CloseRequested ()];

        public void TextInput(bool on)
        {
        }

        public string? Clipboard()
        {
            return null;
        }

        // There is no window to show a folder dialog in.
        public Func<string, string, string?>? PickFolder => null;

        // Nor one to close.
        public void Dispose()
        {
        }
    }
}
