/*
 * Advances the prototype game one frame at a time from a seeded input script, hashing each frame,
 * folding the hashes into one running value and optionally writing them per frame to a file, and
 * showing some frames in a window; the loop stops at the frame limit, when the game ends or when
 * the window reports it should close.
 */
using System;
using System.IO;
using QUAVIRA.Host.Common;
using QUAVIRA.Game;
using QUAVIRA.HostApi;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Prototype;

namespace QUAVIRA.Host.Sdl;

/// <summary>
/// Runs the prototype game through the pacing runner in a window, hashing every frame and drawing the objects as dots.
/// </summary>
internal static class PrototypeLoop
{
    public static void Run(Func<string, string?> option, int width, int height)
    {
        uint frames = uint.Parse(option("--frames") ?? "3000");
        uint seed = uint.Parse(option("--seed") ?? "1");
        uint quitFrom = uint.Parse(option("--quit-from") ?? (frames - 60).ToString());
        // A missing or unreadable value draws every frame; zero turns drawing off.
        uint drawEvery = uint.TryParse(option("--draw-every"), out uint every) ? every : 1u;

        using StreamWriter? hashes = option("--hashes") is { } path ? new StreamWriter(path) : null;
        using var window = new SdlWindow("Wizards & Warriors frame-loop prototype", width, height);
        using var runner = new GameRunner(PrototypeGame.Main);

        ulong run = 14695981039346656037UL;
        var picture = new Framebuffer(width, height);
        uint frame = 0;
        while (frame < frames)
        {
            var output = runner.Advance(InputScript.For(seed, frame, quitFrom));
            ulong hash = FrameHasher.Hash(ref output);
            hashes?.WriteLine($"{output.FrameNumber} {hash:X16}");
            run = FrameHasher.Combine(run, hash);
            // The frame is hashed and counted before the end check, so the final frame is included
            // in the printed total.
            frame++;
            if (output.Ended)
                break;

            if (drawEvery > 0 && output.FrameNumber % drawEvery == 0)
            {
                Draw(in output, picture);
                if (!window.Present(picture))
                    break;
            }
        }

        Console.WriteLine($"sdl host: {frame} frames, combined hash {run:X16}");
    }

    private static void Draw(in FrameOutput output, Framebuffer picture)
    {
        byte tint = (byte)(output.CursorShape * 60);
        picture.Clear(tint, 40, (byte)(200 - tint));
        foreach (ref readonly var body in output.Scene.ObjectSpan)
        {
            // Positions are shrunk by 8 around the picture's centre: at 640 wide, X = 800 gives
            // 320 + 100 = 420.
            int px = picture.Width / 2 + (int)body.Position.X / 8;
            int pz = picture.Height / 2 + (int)body.Position.Z / 8;
            if (px >= 0 && pz >= 0 && px < picture.Width && pz < picture.Height)
                picture.Rgba.AsSpan((pz * picture.Width + px) * 4, 3).Fill(255);
        }
    }
}
