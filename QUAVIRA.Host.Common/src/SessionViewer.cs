using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QUAVIRA.HostApi;
using QUAVIRA.Recording;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Flow;
using QUAVIRA.Runner.Replay;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common;

/// <summary>Plays a played session folder. With a save, its recorded inputs are played up to a frame,
/// which is drawn into a picture as <see cref="MarkViewer"/> draws its mark. Without one, its recorded
/// town screens are played through the town and compared. No window - a picture and words.</summary>
internal static class SessionViewer
{
    /// <summary>The outcome: 0 once the folder is played; a missing option or file throws.</summary>
    public static int Run(Func<string, string?> option, string[] arguments)
    {
        string folder = option("--session")
            ?? throw new ArgumentException("--session DIR is required");
        DirectoryGameFiles files = new(option("--game")
            ?? throw new ArgumentException("--game DIR is required"));
        if (option("--save") is { } save)
        {
            // The walk's own --png FRAME PATH names the frame played up to and the picture of it.
            if (arguments.SkipWhile(a => a != "--png").Skip(1).Take(2).ToArray() is not [{ } at, { } pictureFile])
                throw new ArgumentException("--png FRAME PATH is required with --save");
            (WalkGame? game, FrameOutput output, int played) =
                SessionFrame.Play(folder, File.ReadAllBytes(save), files, int.Parse(at));
            Console.WriteLine($"frames played: {played}");
            Framebuffer picture = new(640, 480);
            new SceneRenderer(new SceneAssets(files), game!.ModelNames, game.BspNames)
                .Render(output.Scene, picture);
            File.WriteAllBytes(pictureFile, PngWriter.Encode(picture));
            Console.WriteLine("picture -> " + pictureFile);
            return 0;
        }
        IReadOnlyList<RecordedScreenTurn>? turns = RecordedScreens.Load(name =>
            File.Exists(Path.Combine(folder, name)) ? File.ReadAllLines(Path.Combine(folder, name)) : null)
            ?? throw new FileNotFoundException(
                $"{folder} holds no recorded town screens ({RecordedScreens.File} with {RecordedScreens.LogFile})");
        // The roster is the game's own in the save folder, read and never written back; without one
        // the town opens on an empty one.
        byte[]? roster = option("--saves") is { } saves
            ? new DirectorySaveFolder(saves).ReadFile(ProgramFlow.RosterName) : null;
        TownReplayResult result = TownReplay.Run(turns,
            TownGame.Open(files, roster, _ => { }, TownReplay.FirstHubSeed(turns)));
        foreach (InnReplayPart screen in result.Screens)
        {
            Console.WriteLine($"{screen.Screen}: {screen.Turns} turns, "
                + (screen.AllHeld ? "all held" : "differs") + ": "
                + string.Join(", ", screen.Parts.Select(p => $"{p.Part} held {p.Held}, equal {p.Equal}"
                    + (p.FirstDifference.Length > 0 ? $" (first: {p.FirstDifference})" : ""))));
        }
        Console.WriteLine($"reseeded {result.Reseeded}, hub lines skipped {result.HubSkipped}, "
            + $"names asked: {string.Join(" | ", result.Asked)}");
        return 0;
    }
}
