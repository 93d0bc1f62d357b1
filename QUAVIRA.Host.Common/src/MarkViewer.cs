using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using QUAVIRA.Recording;
using QUAVIRA.Recording.Marks;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common;

/// <summary>Replays a recording up to one of its marks and shows what the game draws at that moment.
/// For each spot the mark recorded, it prints what is there now and whether it is the same as the
/// mark. It can also save the frame as a picture. A recording that holds no marks is played to its
/// end instead. No window - a picture and words.</summary>
internal static class MarkViewer
{
    /// <summary>The outcome: 0 the mark was reached and this is the same game, or a recording without
    /// marks played the same to its end; 3 otherwise (refused build, mark not reached, a different
    /// game, or a recording that played otherwise).</summary>
    public static int Run(Func<string, string?> option, string[] arguments)
    {
        string report = option("--report")
            ?? throw new ArgumentException("--report FILE is required");
        DirectoryGameFiles files = new(option("--game")
            ?? throw new ArgumentException("--game DIR is required"));
        ReportFile reportFile = ReportFile.Read(report);
        RecordingHeader recorded = reportFile.Recording.Header;
        // Replay is refused when the program text differs, or when both commits are known and
        // differ. An "unknown" commit on either side never blocks it, and --any-build skips the
        // check.
        if (!arguments.Contains("--any-build")
            && (recorded.Program != ProductVersion.Text
                || (recorded.Commit != ProductVersion.Commit
                    && recorded.Commit != "unknown" && ProductVersion.Commit != "unknown")))
        {
            Console.WriteLine($"replay refused: the recording was made by {recorded.Program} "
                + $"({recorded.Commit}); this is {ProductVersion.Text} "
                + $"({ProductVersion.Commit}); --any-build plays it anyway");
            return 3;
        }
        // A report or recording with no marks, such as the recording a crash keeps, is checked whole.
        if (reportFile.Marks.Count == 0)
        {
            ReplayResult whole = ReportReplay.Run(reportFile.Recording, files);
            Console.WriteLine(whole.Message);
            return whole.Same && whole.Complete ? 0 : 3;
        }
        // The mark defaults to 1. A non-numeric value makes int.Parse throw.
        int which = int.Parse(option("--mark") ?? "1",
            CultureInfo.InvariantCulture);
        using MarkReplay.Reached reached = MarkReplay.Run(reportFile.Recording, reportFile.Marks, files, which);
        Console.WriteLine(reached.Message);
        // When the mark is not reached, only the message is printed: no spot lines and no picture.
        if (!reached.Frame.Reached)
        {
            return 3;
        }
        const int Width = 640;
        const int Height = 480;
        Framebuffer picture = new(Width, Height);
        IReadOnlyList<Seen> seen = Look(reached, files, picture);
        foreach (Seen spot in seen)
        {
            Console.WriteLine($"spot at window {spot.Spot.WindowX},{spot.Spot.WindowY}: "
                + $"{(spot.SameAsMark ? "same as the mark" : "differs from the mark")}: "
                + string.Join(" | ", spot.Facts.Lines()));
        }
        string? pictureFile = option("--png");
        if (pictureFile != null)
        {
            // The saved picture includes the crosses drawn by Look.
            File.WriteAllBytes(pictureFile, PngWriter.Encode(picture));
            Console.WriteLine("picture -> " + pictureFile);
        }
        // Spots that differ from the mark do not change the outcome; only SameGame does.
        return reached.SameGame ? 0 : 3;
    }

    /// <summary>Draws the picture as it stands at the mark's moment and reports what is under each
    /// recorded spot of it. Each spot is picked with the picture's own hit test and named with the
    /// facts the engine's hover line is made of. Each spot is then marked with a small cross on the
    /// returned picture.</summary>
    public static IReadOnlyList<Seen> Look(MarkReplay.Reached reached,
        IGameFiles files, Framebuffer picture)
    {
        WalkGame walk = reached.Frame.Game;
        QUAVIRA.HostApi.SceneFrame scene = reached.Frame.Output.Scene;
        GlitchMark mark = reached.Mark;
        new SceneRenderer(new SceneAssets(files), walk.ModelNames, walk.BspNames)
            .Render(scene, picture);
        List<Seen> seen = new();
        foreach (MarkSpot spot in mark.Spots)
        {
            // Recorded window coordinates are scaled to the picture, multiplying before dividing.
            // For example, x 640 in a 1280-wide window becomes 640 * 640 / 1280 = 320. Math.Max
            // keeps a zero window size from dividing by zero.
            int x = spot.WindowX * picture.Width / Math.Max(1, mark.WindowWidth);
            int y = spot.WindowY * picture.Height / Math.Max(1, mark.WindowHeight);
            int pick = picture.PickAt(x, y);
            PointFacts facts = InspectFacts.Of(walk, ref scene, pick);
            // && binds tighter than ||, so a spot whose mark facts name an interface always counts
            // as the same. Otherwise both the pick and its tag must match.
            seen.Add(new Seen(spot, pick, facts,
                spot.Facts.Interface.Length > 0 || pick == spot.Facts.Pick && facts.Tag == spot.Facts.Tag));
        }
        FramebufferCanvas canvas = new(picture);
        foreach (Seen entry in seen)
        {
            int x = entry.Spot.WindowX * picture.Width / Math.Max(1, mark.WindowWidth);
            int y = entry.Spot.WindowY * picture.Height / Math.Max(1, mark.WindowHeight);
            canvas.Fill(x - 6, y, x + 6, y, (255, 90, 60));
            canvas.Fill(x, y - 6, x, y + 6, (255, 90, 60));
        }
        return seen;
    }

    /// <param name="Pick">What the picture's hit test gives at the spot now.</param>
    /// <param name="SameAsMark">The spot still matches the mark. It does if the mark's facts name an
    /// interface. Otherwise Pick and its tag must both be the mark's own.</param>
    internal sealed record Seen(MarkSpot Spot, int Pick, PointFacts Facts, bool SameAsMark);
}
