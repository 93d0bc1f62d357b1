using QUAVIRA.Host.Common;
using QUAVIRA.Host.Common.Ui;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;
using static QUAVIRA.Host.Common.ScreenTour;

namespace QUAVIRA.Host.Sdl;

/// <summary>Draws each screen of the touring presentation, at its native size, into a picture per
/// screen.</summary>
internal static class TourPictures
{
    /// <summary>Draws every screen into a picture in the folder, plus an archive of every element
    /// drawn on each of them.</summary>
    public static void Draw(GameSettings settings, MenuLayout layout, string folder, string skinFile,
        string? worldSave, string[] groups, bool gpu = false)
    {
        Directory.CreateDirectory(folder);
        var picture = new Framebuffer(settings.Display.Width, settings.Display.Height);
        // With gpu set but no device to be had, GpuPictures returns null and every stop is painted
        // in software instead.
        var drawing = gpu ? GpuPictures(settings, skinFile) : null;
        try
        {
            // With a skin, every screen is what a player would see; without one, only the plain one.
            var report = new List<DrawnElement>();
            // "plain" paints with ScreenPainter and no skin; a null skin file means the classic
            // skin. The tooltip delay is zero so tooltips already show in a still picture.
            SkinPainter? skin = skinFile == "plain" ? null : new SkinPainter(new SkinPictures(
                skinFile is null ? Skin.Classic : Skin.Load(skinFile, Skin.Classic),
                new InterfaceAssets(new DirectoryGameFiles(settings.Paths.GameFolder))))
            {
                Scaling = InterfaceSkin.ScalingOf(settings.Display.UiScaling),
                TextMode = InterfaceSkin.TextModeOf(settings.Display.Text),
                TooltipDelayMs = 0,
                Report = report,
                WideTown = settings.Display.TownView == "edges",
                BlurredBands = settings.Display.SideBands == "blurred",
            };

            // A placement of the whole picture at scale 1, used only to turn stop pointers into
            // picture pixels and to size the wide town columns.
            var screen = new UiPlacement(picture.Width, picture.Height, 1,
                InterfaceSkin.ScalingOf(settings.Display.UiScaling), Array.Empty<Region>());
            // Extra town columns only for the "edges" town view; any other setting keeps the town
            // at its usual width.
            int wide = settings.Display.TownView == "edges" ? screen.Room : 0;

            var lines = new List<string>();
            // The GPU drawing gets no world save, so the stops that need one are left out of its
            // pictures.
            foreach (var stop in Stops(settings, layout, drawing is null ? worldSave : null, groups, wide))
            {
                // Only the skin painter is handed this list, and it is shared by every stop, so it
                // is emptied before each one to keep each stop's rows its own.
                report.Clear();
                Picture(stop);
                lines.AddRange(report.Select(e => $"{stop.Name}\t{e.Screen}\t{e.Command}\t{e.Argument}\t{e.Kind}\t" +
                    $"{e.Left},{e.Top},{e.Right},{e.Bottom}\t{e.As}\t{e.Detail}"));
            }

            // Anything drawn as nothing, or with no picture available, shows up here at once.
            File.WriteAllLines(Path.Combine(folder, "elements.tsv"), lines);
            // Gaps are counted by the kind text standing between tabs in a row.
            Console.WriteLine($"elements: {lines.Count}, gaps: " +
                lines.Count(l => l.Contains("\tPlain\t") || l.Contains("\tBlank\t") || l.Contains("\tPictureMissing\t")));

            // The mouse of a stop, in whole pixels of the picture.
            (int x, int y)? Cursor(TourStop stop) =>
                stop.Pointer is { } mouse
                    ? ((int)screen.ToCanvas(mouse.X, mouse.Y).X, (int)screen.ToCanvas(mouse.X, mouse.Y).Y)
                    : null;

            // Every stop is drawn into the shared picture and written out to a file of its own.
            void Picture(TourStop stop)
            {
                string path = Path.Combine(folder, $"{stop.Name}.png");
                if (drawing is not null)
                {
                    GpuPicture(drawing, stop, path, Cursor(stop));
                    return;
                }
                // The same framebuffer is painted for every stop, so it is encoded right after
                // painting, before the next stop draws over it.
                var canvas = new FramebufferCanvas(picture);
                var frame = stop.Frame;
                if (skin is null)
                    ScreenPainter.Paint(ref frame, canvas);
                else if (stop.World is { } overlay)
                    skin.World(overlay, canvas, 1, Cursor(stop) is { } cursor ? ((float, float)?)(cursor.x, cursor.y) : null);
                else
                    skin.Screen(ref frame, canvas, 1, Cursor(stop) is { } mouse ? ((float, float)?)(mouse.x, mouse.y) : null, stop.Members, stop.Values);
                File.WriteAllBytes(path, PngWriter.Encode(picture));
                Console.WriteLine($"menu -> {path}");
            }
        }
        finally
        {
            // Released even when a stop throws partway through the tour.
            drawing?.Dispose();
        }
    }

    /// <summary>Where the hub of each town is, one after the other.</summary>
    private static IEnumerable<TourStop> Hubs(Func<TownGame> open) =>
        Enumerable.Range(0, 3).Select(town => TownStop(open, $"town-hub-{town + 1}",
            t => t.OpenHub(town))).OfType<TourStop>();

    /// <summary>The displays of the touring presentation, in order; the saved game is needed for
    /// the kobold's reading.</summary>
    public static IEnumerable<TourStop> Stops(GameSettings settings, MenuLayout layout,
        string? worldSave, string[] groups, int wide = 0)
    {
        // No groups asked for means every group is wanted.
        bool Wanted(string group) => groups.Length == 0 || groups.Contains(group);
        var stops = Wanted("menus") ? Menus(settings, layout) : Array.Empty<TourStop>();
        // Without the game folder only the menu stops can be made.
        if (Directory.Exists(settings.Paths.GameFolder))
        {
            var files = new DirectoryGameFiles(settings.Paths.GameFolder);
            stops = stops.Concat(Wanted("front") ? Front(files).Concat(Options(files)) : []);
            stops = stops.Concat(Wanted("creation") ? Creation(files) : []);
            string rosterFile = Path.Combine(settings.Paths.SaveFolder, "ROSTER.DAT");

            // Each call reads the roster anew, so every town stop starts from the same saved
            // state.
            TownGame OpenTown()
            {
                var town = TownGame.Open(files, File.ReadAllBytes(rosterFile), _ => { }, 1u);
                town.WideColumns = wide;
                return town;
            }

            // Town stops need both a save folder and a roster file in it.
            if (Wanted("town") && settings.Paths.SaveFolder.Length > 0 && File.Exists(rosterFile))
                stops = stops.Concat(Hubs(OpenTown))
                    .Concat(Town(OpenTown))
                    .Concat(Brimloch(OpenTown));
            if (Wanted("world") && worldSave is not null)
            {
                stops = stops.Concat(settings.Paths.SaveFolder.Length > 0 ? Load(files, new DirectorySaveFolder(settings.Paths.SaveFolder)) : []);
                // Every game here reloads the save from disk, so no stop sees what an earlier one
                // changed.
                stops = stops.Concat(World(() => new WalkGame(LevelLoader.LoadSave(
                    File.ReadAllBytes(worldSave), files)) { SaveFolder = settings.Paths.SaveFolder.Length > 0 ? new DirectorySaveFolder(settings.Paths.SaveFolder) : null }));
                stops = stops.Concat(Fight(() => new WalkGame(LevelLoader.Placed(LevelLoader.LoadSave(
                    File.ReadAllBytes(worldSave), files), BesideTheSpider))));
                stops = stops.Concat(Trap(place => new WalkGame(LevelLoader.Placed(LevelLoader.LoadSave(
                    File.ReadAllBytes(worldSave), files), place))));
                stops = stops.Concat(Talk(place => new WalkGame(LevelLoader.Placed(LevelLoader.LoadSave(
                    File.ReadAllBytes(worldSave), files), place))));
                // The fixture saves are looked for beside the world save.
                string folder = Path.GetDirectoryName(Path.GetFullPath(worldSave))!;
                stops = stops.Concat(Fixture(folder, "read-game00.sav", files) is { } read
                    ? Reading(read) : []);
                // The caster fixture is optional; without it null is passed on.
                stops = stops.Concat(Fixture(folder, "levelup-game00.sav", files) is { } levelUp
                    ? LevelUp(levelUp, Fixture(folder, "levelup-caster-game00.sav", files)) : []);
            }

            // "scrolled" can be asked for on its own, without "world", but still needs the
            // level-up fixture.
            if ((Wanted("world") || groups.Contains("scrolled"))
                && worldSave is not null
                && Fixture(Path.GetDirectoryName(Path.GetFullPath(worldSave))!, "levelup-game00.sav", files) is { } two)
                stops = stops.Concat(Scrolled(() => new WalkGame(LevelLoader.LoadSave(File.ReadAllBytes(worldSave), files)), two));
        }

        // The parts are joined with Concat, which reads each one only when enumeration reaches it.
        return stops;
    }

    /// <summary>Paints a screen with the GPU drawing, at the size it will be drawn at on the screen
    /// (the 3-D world at the placement the skin's scene window has), and writes it out.</summary>
    private static void GpuPicture(GpuDrawing drawing, TourStop stop, string path,
        (int x, int y)? cursor)
    {
        // The drawing keeps what the previous stop set, so all three are set for every stop.
        drawing.Members = stop.Members;
        drawing.Values = stop.Values;
        drawing.Scene = stop.Scene;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        if (stop.World is { } world)
            drawing.World(stop.Scene, world, QUAVIRA.Host.Common.Gpu.ViewPoint.Of(stop.Scene.Camera), "", cursor);
        else
            drawing.Screen(stop.Frame, cursor);
        double drawn = watch.Elapsed.TotalMilliseconds;
        var (width, height, bgra) = drawing.Picture;
        File.WriteAllBytes(path, PngWriter.Encode(width, height, bgra));
        Console.WriteLine($"menu -> {path} (GPU: {drawn:F1} ms drawn and copied back; {drawing.Counts})");
    }

    /// <summary>A GPU drawing of the screens, at the size they will be drawn at, with the skin the
    /// settings ask for; null when there is no GPU device.</summary>
    private static unsafe GpuDrawing? GpuPictures(GameSettings settings, string? skinFile)
    {
        // SDL video is set up before a device is made; no window handle is passed.
        SDL.SDL3.SDL_Init(SDL.SDL_InitFlags.SDL_INIT_VIDEO);
        var device = QUAVIRA.Host.Sdl.Gpu.GpuDevice.TryCreate(null, settings.Display.Msaa, true, out string why);
        if (device is null)
        {
            Console.WriteLine("no GPU device (" + why + "): the pictures are drawn in software");
            return null;
        }
        var files = new DirectoryGameFiles(settings.Paths.GameFolder);
        var drawing = new GpuDrawing(device, new SceneAssets(files), [], [],
            settings.Display.Width, settings.Display.Height, settings.Display.Gamma, null, true);
        InterfaceSkin.Attach(drawing, files, skinFile, settings.Display);
        InterfaceSkin.Apply(drawing.Skin!, settings);
        return drawing;
    }

    /// <summary>Opens a fixture save lying in the folder, or null when it is not there.</summary>
    private static Func<WalkGame>? Fixture(string folder, string name, IGameFiles files)
    {
        string path = Path.Combine(folder, name);
        // Whether the file exists is checked once, here; the save is read again each time the
        // returned function is called.
        return File.Exists(path) ? () => new WalkGame(LevelLoader.LoadSave(File.ReadAllBytes(path), files)) : null;
    }
}
