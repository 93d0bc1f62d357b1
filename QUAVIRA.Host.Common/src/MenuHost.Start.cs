using QUAVIRA.Game;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Host.Common;

internal sealed partial class MenuHost
{
    /// <summary>The picture the game is drawn at, the original's own size.</summary>
    private static readonly (int W, int H) GamePicture = (640, 480);

    /// <summary>The program's shared start, after the host has found its library: the command line picks the
    /// mode, the settings are found and the launcher shown where it is wanted, then the game runs in its
    /// window until it ends. A crash shows the launcher again with the problem, and starting from there
    /// runs the game again on a new backend. Gives the process's exit code.</summary>
    internal static int Start(Func<IHostBackend> newBackend, Func<string, string?> option, string[] arguments)
    {
        if (option("--report") is not null)
            return MarkViewer.Run(option, arguments);
        // The crawls and the sweep read the game files, the roster the game keeps in --saves, and --save too.
        if (option("--crawl") is not null || option("--sweep-areas") is not null || option("--sweep-csv") is not null)
        {
            var files = new DirectoryGameFiles(option("--game") ?? throw new ArgumentException("--game DIR is required"));
            byte[]? roster = option("--saves") is { } saves
                ? new DirectorySaveFolder(saves).ReadFile(Runner.Flow.ProgramFlow.RosterName) : null;
            return option("--crawl") is not null ? Runner.Crawl.CrawlStart.Run(files, roster, option)
                : Runner.Sweep.SweepStart.Run(files, roster, option);
        }
        if (option("--session") is not null)
            return SessionViewer.Run(option, arguments);
        // A tour reads its world save from --save too; only without one is --save a walk.
        if (option("--save") is not null && option("--menu-pictures") is null && !arguments.Contains("--profile-tour"))
        {
            using var walking = newBackend();
            WalkLoop.Run(walking, option, arguments, GamePicture.W, GamePicture.H);
            return 0;
        }

        var place = SettingsFile.PlaceOf(option);
        WriteFirstSettings(place, option, arguments);
        var layout = SettingsFile.ReadLayout(option("--menu-layout"));
        string? problem = null;
        while (true)
        {
            var backend = newBackend();
            var settings = LauncherHost.Prepare(place.Path, SettingsFile.Read(place.Path), option, arguments, problem,
                place.Notice, () => backend.OpenLauncher(ProductVersion.Name), backend.ShiftHeld);
            if (settings is null || Tool(backend, settings, place, layout, option, arguments))
            {
                backend.Dispose();
                return 0;
            }
            try
            {
                using var host = new MenuHost(backend, settings, place.Path, GamePicture, false, layout,
                    option("--menu-keys"), option("--skin"), arguments.Contains("--plain-menus"), option("--menu-clicks"),
                    int.TryParse(option("--playthrough"), out int playthrough) ? playthrough : 0)
                {
                    MarkAt = ParseMarkAt(option("--mark-at")),
                    ReportAt = option("--report-at") is { } at && uint.TryParse(at.TrimStart('t'), out uint frame)
                        ? (frame, at.StartsWith('t')) : null,
                    MarkPictureFolder = option("--mark-picture-folder"),
                    MaxTurns = long.TryParse(option("--max-turns"), out long turns) ? turns : long.MaxValue,
                    Times = arguments.Contains("--profile") ? new FrameTimes() : null,
                };
                RunKeepingItsRecordingOnACrash(host);
                return 0;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Console.Error.WriteLine(e);
                problem = CrashProblem(e);
            }
        }
    }

    /// <summary>Runs the tool mode the command line asks for, if any: the launcher's pages, the menus'
    /// pictures or the profiled tour. False when none is asked for.</summary>
    private static bool Tool(IHostBackend backend, GameSettings settings, SettingsPlace place, MenuLayout layout,
        Func<string, string?> option, string[] arguments)
    {
        string[] List(string name) => option(name)?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? [];
        if (option("--launcher-pictures") is { } pages)
            LauncherPictures.Draw(pages, settings, place.Path, LauncherHost.Probes);
        else if (option("--menu-pictures") is { } pictures)
            backend.TourPictures(settings, layout, pictures, option("--skin"), option("--save"), List("--groups"),
                arguments.Contains("--gpu"));
        else if (arguments.Contains("--profile-tour"))
            backend.ProfileTour(settings, layout, option("--skin"), option("--save"), List("--groups"),
                int.TryParse(option("--frames"), out int frames) ? frames : 300, option("--profile-csv"), List("--only"));
        else
            return false;
        return true;
    }

    /// <summary>The plain main menu as the folders stand: Continue and Load where the save folder holds a
    /// save, New Game where the game folder is there to start one from.</summary>
    private ListMenu MainList()
    {
        bool saved = _flow.Folder.Newest() is not null;
        return ListMenu.Main(canContinue: saved, canStartNew: Directory.Exists(_settings.Paths.GameFolder), canLoad: saved);
    }

    /// <summary>A screen's hash: the digest of a frame that shows that screen and nothing else, so two
    /// screens hash alike exactly when they show alike.</summary>
    private static ulong ScreenHash(in ScreenFrame frame)
    {
        var output = new FrameOutput(0, 0, 0, default) { Screen = frame };
        return FrameHasher.Hash(in output);
    }
}
