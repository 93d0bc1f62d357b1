using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Launcher;

/// <summary>Shows a launcher window until the player chooses to play or cancel.</summary>
public sealed class Launcher : ILauncher
{
    /// <summary>
    /// Each pass renders, presents, then handles one batch of inputs. The first input that yields a
    /// choice ends the run, and any later inputs in that batch are dropped.
    /// </summary>
    public LauncherResult Run(LauncherContext context, ILauncherSurface surface)
    {
        var model = new LauncherModel(context);
        var screen = new LauncherScreen(model, context, surface);

        Canvas? canvas = null;

        while (true)
        {
            var (width, height) = surface.Size;

            if (canvas is null || canvas.Width != width || canvas.Height != height)
            {
                // The surface grew or shrank: the canvas follows it.
                canvas = new Canvas(width, height);
            }

            screen.Render(canvas);

            surface.Present(canvas.Pixels);

            foreach (var input in surface.Wait())
            {
                LauncherChoice? choice = screen.Handle(input);

                if (choice is { } c)
                {
                    // The settings returned are the model's at the moment of the choice.
                    return new LauncherResult(c, model.Result ());
                }
            }
        }
    }
}
