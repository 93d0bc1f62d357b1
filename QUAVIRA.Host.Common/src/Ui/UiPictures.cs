using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// One PNG per stop of the screen tour, and one per town visited, for judging the screens one at
/// a time. Drawn in memory through <see cref="IWalkDrawing.Picture"/>.
/// </summary>
internal static class UiPictures
{
    /// <summary>Every tour stop and each town, drawn side by side into <paramref name="folder"/> at
    /// <paramref name="size"/>.</summary>
    public static void Draw(byte[] save, IGameFiles files, ISaveFolder? saves,
        IWalkDrawing drawing, string folder, (int Width, int Height) size)
    {
        // WriteAllBytes needs the folder to exist. This call does nothing when the folder is
        // already there.
        Directory.CreateDirectory(folder);
        // Each picture gets a single frame, so a tooltip delay would leave no tooltip drawn in any
        // of them.
        if (drawing.Skin is { } entries) entries.TooltipDelayMs = 0;
        ScreenModels models = new(files);
        // Each stop gets its own game from the local functions below, so no stop inherits
        // another's moves.
        foreach (TourStop stop in ScreenTour.World(World)
            .Concat(ScreenTour.Fight(Fight))
            .Concat(ScreenTour.Trap(Placed))
            .Concat(ScreenTour.Talk(Placed)))
            Picture(WithBody(stop, models), drawing, size, Path.Combine(folder, stop.Name + ".png"));
        // Towns 0 to 2. A town the game cannot visit gets no file.
        for (int i = 0; i < 3; i++)
        {
            // This is a fresh game for every town, so one visit does not start from where the last
            // one ended.
            WalkGame game = World();
            if (game.VisitTown(i)) Picture(ScreenTour.Walked($"town{i}", game, 6), drawing, size,
                Path.Combine(folder, $"town{i}.png"));
        }

        WalkGame World() => new(LevelLoader.LoadSave(save, files, null)) { SaveFolder = saves };
        WalkGame Fight() => new(LevelLoader.Placed(LevelLoader.LoadSave(save, files, null), ScreenTour.BesideTheSpider));
        WalkGame Placed(IReadOnlyList<float> place) => new(LevelLoader.Placed(LevelLoader.LoadSave(save, files, null), place));
    }
    /// <summary>Gives <paramref name="stop"/>'s overlay the models its walk draws by, the way a
    /// live walk gives each frame its overlay.</summary>
    private static TourStop WithBody(TourStop stop, ScreenModels models)
    {
        // Stops that are not a walk, or are at home, keep their own overlay.
        if (stop.Game is not WalkGame walk || walk.AtHome) return stop;
        IReadOnlyDictionary<string, ScreenModel> body = models.Walk(walk);
        // An empty body leaves the stop as it is. The world overlay is rebuilt only when the stop
        // has one.
        return body is null || body.Count == 0 ? stop : stop with
        {
            Values = stop.Values with { Models = body },
            World = stop.World is { } world ? models.WithBody(world, walk) : null,
        };
    }
    /// <summary>One tour stop to one PNG - a screen's pictures, or the world then its walk's -
    /// drawn through <paramref name="drawing"/> (which is tied to <paramref name="size"/>), with a
    /// pointer where <paramref name="stop"/> has one.</summary>
    private static void Picture(TourStop stop, IWalkDrawing drawing, (int Width, int Height) size, string path)
    {
        (int, int)? pointer = stop.Pointer is { } p ? (p.Item1 * size.Width / UiPlacement.ScreenWidth, p.Item2 * size.Height / UiPlacement.ScreenHeight) : null;
        drawing.Members = stop.Members;
        drawing.Values = stop.Values;
        drawing.Scene = stop.Scene;
        if (stop.World is { } overlay) drawing.World(stop.Scene, overlay, ViewPoint.Of(stop.Scene.Camera), "", pointer);
        else drawing.Screen(stop.Frame, pointer);
        (int width, int height, byte[] rgba) = drawing.Picture;
        // The picture is read only after the draw call, so it holds this stop's frame.
        File.WriteAllBytes(path, PngWriter.Encode(width, height, rgba));
        Console.WriteLine($"{stop.Frame.Kind} -> {path}");
    }
}
