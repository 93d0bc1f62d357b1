/*
 * Steps a scripted game frame by frame and, on sampled world frames, renders the scene once in
 * software and then asks the GPU renderer for a pick at each grid point, comparing the two object
 * indices and the game's tags for them. Agreement counts accumulate across all sampled frames, and
 * each disagreement is tallied under a kind-to-kind label, printed most frequent first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Host.Common;
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.Host.Sdl.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Sdl;

/// <summary>
/// Runs a scripted game and, on every tenth world frame, picks a grid of points with both the software renderer and the GPU renderer,
/// then prints how often the picked object and the game's tag for it agree, and which kinds of misreads occurred.
/// </summary>
internal static class PickComparison
{
    private const int Width = 640, Height = 480, Columns = 32, Rows = 24, Every = 10;

    public static void Run(WalkGame game, SceneAssets assets, GpuDevice gpu, Func<uint, FrameInput> script, uint frames)
    {
        using var gpuWindow = new GpuRenderer(gpu, assets, game.ModelNames, game.BspNames);
        var software = new SceneRenderer(assets, game.ModelNames, game.BspNames);
        var reference = new Framebuffer(Width, Height);
        long agree = 0, tagAgree = 0, total = 0;
        var misreads = new Dictionary<string, int>();
        for (uint frame = 0; frame < frames; frame++)
        {
            var output = game.Frame(script(frame));
            // Only every tenth frame is sampled, and frames showing a screen are skipped since
            // they have no world to pick.
            if (frame % Every != 0 || output.Screen.Kind != ScreenKind.None)
                continue;
            var scene = output.Scene;
            software.Render(ref scene, reference);
            for (int row = 0; row < Rows; row++)
                for (int column = 0; column < Columns; column++)
                {
                    // Each point sits at the centre of its grid cell: cells are 640/32 = 20 pixels
                    // wide, so column 3 gives x = 60 + 10 = 70.
                    int x = column * Width / Columns + Every, y = row * Height / Rows + Every, centre = reference.PickAt(x, y);
                    int gpuCentre = gpuWindow.Pick(output.Scene, Width, Height, (x, y));
                    total++;
                    agree += centre == gpuCentre ? 1 : 0;
                    // Tags are compared even when the indices differ, so two different objects
                    // that share a tag still count as agreeing here.
                    tagAgree += game.Scene.TagOf(centre) == game.Scene.TagOf(gpuCentre) ? 1 : 0;
                    if (centre == gpuCentre) continue;
                    string pair = $"{Kind(centre)} -> {Kind(gpuCentre)}";
                    misreads[pair] = misreads.GetValueOrDefault(pair) + 1;
                }
        }

        Console.WriteLine($"pick compare: {agree} of {total} pixels agree ({100.0 * agree / Math.Max(1, total):F2} %); the game's tag (what the rules read) agrees on {tagAgree} ({100.0 * tagAgree / Math.Max(1, total):F2} %)");
        foreach (var (kind, count) in misreads.OrderByDescending(k => k.Value))
            Console.WriteLine($"  software {kind} (GPU): {count}");
    }

    private static string Kind(int pick) => pick switch
    {
        -1 => "nothing",
        _ when ScenePick.IsBspModel(pick) => "building",
        _ => "object",
    };
}
