using QUAVIRA.Host.Common;
using QUAVIRA.Host.Common.Ui;
using QUAVIRA.Host.Sdl.Gpu;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Sdl;

/// <summary>Times the GPU drawing of the screens of the touring presentation.</summary>
internal static class TourProfile
{
    // unsafe: the window's native handle is handed to the device.
    /// <summary>Draws every screen of the presentation to the window, and passes its time: one frame
    /// is the first screen after the start, the following ones are repeats of it.</summary>
    public static unsafe void Run(GameSettings settings, MenuLayout layout, string? skinFile,
        string? worldSave, string[] groups, int framesEach, string? csv, string[] only)
    {
        var display = settings.Display;
        using var window = new SdlWindow("Wizards & Warriors: profile", display.Width, display.Height,
            true, display.Fullscreen);
        // Profiling has no software fallback: without a device it stops here.
        using var device = GpuDevice.TryCreate(window.Handle, display.Msaa, display.Vsync, out string why)
            ?? throw new InvalidOperationException("no GPU device: " + why);

        var files = new DirectoryGameFiles(settings.Paths.GameFolder);
        // The mouse goes off: its cursor is one of the game's, drawn with the picture.
        window.SystemCursor(false);
        // The world save is optional; without it the drawing gets empty model and BSP name lists.
        var world = worldSave is null ? null
            : new WalkGame(LevelLoader.LoadSave(File.ReadAllBytes(worldSave), files));

        using var drawing = new GpuDrawing(device, new SceneAssets(files),
            world?.ModelNames ?? [], world?.BspNames ?? [], display.Width, display.Height, display.Gamma, null, false);
        InterfaceSkin.Attach(drawing, files, skinFile, display);
        Console.WriteLine($"profile of the tour: {drawing.Name}; the display refreshes at " +
            $"{window.RefreshRate:F0} Hz; {framesEach} frames a screen");

        var times = new FrameTimes();
        var clock = new FrameClock(FrameClock.RefreshMs(window.RefreshRate, drawing.WaitsForRefresh), 1u);
        var lines = new List<string>
        {
            "screen: frames; first frame ms; later frames median p95 max ms; "
            + "allocated KB a frame (median); uploaded KB a frame (median); new textures KB after the first frame",
        };
        foreach (var stop in TourPictures.Stops(settings, layout, worldSave, groups)
            .Where(s => only.Length == 0 || only.Contains(s.Name)))
        {
            // Where this stop's frames begin in the shared list, so its summary covers only them.
            int first = times.Frames.Count;
            // Every frame after the first takes the stop's next turn, if it has one.
            var now = stop;
            // The fourth cost is a running total of bytes submitted; each frame records its
            // difference from the previous total.
            long before = drawing.Costs.Item4;
            // Drawing of this screen stops as soon as PollEvents returns false.
            for (int frame = 0; frame < framesEach && window.PollEvents(); frame++)
            {
                times.BeginFrame();
                uint time = clock.Next();
                // The first frame draws the stop as it is; a stop without a turn, or whose turn
                // gives null, is drawn unchanged.
                if (frame > 0)
                    now = now.Turn?.Invoke(time) ?? now;
                times.Mark(FrameTimes.Phase.Simulate);
                Draw(drawing, now, window);
                times.Mark(FrameTimes.Phase.Draw);
                // The drawing's costs (main thread and render thread) and what submitting cost,
                // taken out of the phases they were inside.
                var (drawn, submittedMs, renderedMs, submittedBytes) = drawing.Costs;
                // Submitting and rendering happened inside the Draw mark, so their times are
                // moved out of it rather than counted twice.
                times.Move(FrameTimes.Phase.Draw, FrameTimes.Phase.Present, submittedMs);
                times.Move(FrameTimes.Phase.Draw, FrameTimes.Phase.Gpu, renderedMs);
                times.EndFrame(time, now.Name, drawn, submittedBytes - before, 0f);
                before = submittedBytes;
            }

            // Filed under the name of the last display drawn, which a turn may have changed.
            lines.Add(FrameTimes.Summary(now.Name, [.. times.Frames.Skip(first)]));
        }

        Console.WriteLine(string.Join(Environment.NewLine, lines));
        Console.WriteLine(times.Report());
        if (csv is not null)
            times.WriteCsv(csv);
    }

    /// <summary>Draws one display of the presentation the way App does, so the commands the frame
    /// tells of are the ones the window is sent.</summary>
    private static void Draw(GpuDrawing drawing, TourStop stop, SdlWindow window)
    {
        drawing.Members = stop.Members;
        drawing.Values = stop.Values;
        drawing.Scene = stop.Scene;
        var (width, height) = window.Pixels;
        // A stop with no pointer has the mouse at 320,240. It is scaled from 640×480 to window
        // pixels, so 320 becomes 960 in a window 1920 wide.
        var mouse = stop.Pointer ?? ((short)320, (short)240);
        var point = (x: mouse.X * width / 640, y: mouse.Y * height / 480);
        if (stop.World is { } world)
            drawing.World(stop.Scene, world, QUAVIRA.Host.Common.Gpu.ViewPoint.Of(stop.Scene.Camera), "", point);
        else
            drawing.Screen(stop.Frame, point);
    }
}
