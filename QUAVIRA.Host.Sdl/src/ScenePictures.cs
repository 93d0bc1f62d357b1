using System;
using System.IO;
using System.Linq;
using SDL;
using QUAVIRA.Host.Common;
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.Host.Sdl.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl;

/// <summary>
/// Draws recorded frames through the GPU backend to PNG files, headless: one requested frame, one picture.
/// </summary>
internal static class ScenePictures
{
    /// <summary>
    /// Minimum number of frames with an unmoving camera before a run is listed.
    /// </summary>
    private const int StillFrames = 20;

    /// <summary>
    /// The start of <c>--scene FILE</c>: with <c>--list-still</c> the still runs are printed, otherwise
    /// each <c>--png FRAME PATH</c> is drawn at 640x480 with the files of <c>--game DIR</c>.
    /// </summary>
    public static void Run(Func<string, string?> option, string[] arguments)
    {
        var recording = SceneRecording.Parse(File.ReadAllBytes(option("--scene")!));
        if (arguments.Contains("--list-still"))
        {
            ListStill(recording);
            return;
        }
        // Each --png takes the next two arguments as FRAME PATH.
        var requests = arguments.Select((a, i) => (a, i))
            .Where(t => t.a == "--png")
            .Select(t => (int.Parse(arguments[t.i + 1]), arguments[t.i + 2]))
            .ToArray();
        var files = new DirectoryGameFiles(option("--game") ?? throw new ArgumentException("--game DIR is required"));
        Draw(recording, new SceneAssets(files), requests, 640, 480, 1);
    }

    /// <param name="viewDistance">The view distance the pictures are drawn with.</param>
    public static unsafe void Draw(SceneRecording recording, SceneAssets assets, (int Frame, string Path)[] requests, int width, int height, int msaa, float gamma = 1f, int viewDistance = 12)
    {
        // SDL video is brought up before the GPU device is created.
        SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO);
        using var drawing = new GpuDrawing(
            GpuDevice.TryCreate(null, msaa, true, out var error) ?? throw new InvalidOperationException($"no GPU device: {error}"),
            assets, recording.ModelNames, recording.BspNames, width, height, gamma, ownsDevice: true)
        {
            RecordedViewDistance = viewDistance,
        };
        var replay = new SceneReplay(recording);
        // Requests are drawn in frame order, since the replay is only advanced, one request at a
        // time.
        foreach (var (frame, path) in requests.OrderBy(r => r.Frame))
        {
            var output = replay.Advance(new FrameInput((uint)frame, 16, 0, 0, 0, -1));
            var scene = output.Scene;
            // An empty label and no cursor keep the picture to the scene alone.
            drawing.World(in scene, WalkOverlay.Empty, ViewPoint.Of(scene.Camera), "", null);
            var (w, h, pixels) = drawing.Picture;
            // Picture is read right after World, before the next frame replaces it.
            File.WriteAllBytes(path, PngWriter.Encode(w, h, pixels));
            Console.WriteLine($"frame {frame} (time {scene.TimeMs} ms, clock {scene.Atmosphere.WorldClock}, fog {scene.Atmosphere.FogColor} {scene.Atmosphere.FogPercent}, heading {SkyPass.Turns(ViewPoint.Of(scene.Camera)):F1}) -> {path}");
        }
    }

    /// <summary>Prints each run of at least <see cref="StillFrames"/> frames over which the camera does not move.</summary>
    public static void ListStill(SceneRecording recording)
    {
        var replay = new SceneReplay(recording);
        int start = 0;
        SceneCamera anchor = default;
        // Runs one step past the last frame so that a still run reaching the end is closed and
        // printed.
        for (int frame = 0; frame <= replay.FrameCount; frame++)
        {
            var camera = frame < replay.FrameCount
                ? replay.Advance(new FrameInput((uint)frame, 16, 0, 0, 0, -1)).Scene.Camera
                : default;
            // A camera change closes the run. For example, a run starting at 5 and broken at 30
            // spans 25 frames and prints as 5 to 29.
            if (frame == replay.FrameCount || camera != anchor)
            {
                if (frame - start >= StillFrames)
                    Console.WriteLine($"still: frames {start} to {frame - 1} at {anchor.Position}");
                anchor = camera;
                start = frame;
            }
        }
    }
}
