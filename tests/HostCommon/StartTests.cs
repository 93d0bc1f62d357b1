using QUAVIRA.Host.Common;
using QUAVIRA.Host.Sdl;
using QUAVIRA.Launcher;
using QUAVIRA.Recording;
using QUAVIRA.Runner.Menus;
using SDL;
using Xunit;

namespace QUAVIRA.Tests.HostCommon;

/// <summary>The start reads the process's environment, so its tests take turns.</summary>
[CollectionDefinition(nameof(StartTests), DisableParallelization = true)]
public sealed class StartCollection;

/// <summary>The modes of the program's start, each through <see cref="MenuHost.Start"/> as Main joins it.</summary>
[Collection(nameof(StartTests))]
public sealed class StartTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("start-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>The program's start as Main joins it, with the SDL host.</summary>
    internal static int Start(params string[] arguments)
    {
        // No display and no sound device here: SDL's own stand-ins take their place.
        SDL3.SDL_SetHint(SDL3.SDL_HINT_VIDEO_DRIVER, "dummy");
        SDL3.SDL_SetHint(SDL3.SDL_HINT_AUDIO_DRIVER, "dummy");
        return MenuHost.Start(() => new SdlBackend(), name => arguments.SkipWhile(a => a != name).Skip(1).FirstOrDefault(), arguments);
    }

    /// <summary>A launcher window that is closed at once.</summary>
    sealed class Closed : ILauncherSurface
    {
        public (int Width, int Height) Size => (640, 360);
        public void Present(ReadOnlySpan<uint> pixels) { }
        public IReadOnlyList<LauncherInput> Wait() => [new CloseRequested()];
        public void TextInput(bool on) { }
        public string Clipboard() => "";
        public Func<string, string, string>? PickFolder => null;
        public void Dispose() { }
    }

    [Fact]
    public void The_launcher_stays_away_from_a_scripted_run_and_shows_on_a_first_run_and_a_missing_game()
    {
        string settings = Path.Combine(_folder, "settings.json");
        string[] scripted = ["--menu-pictures", _folder];
        // No surface is handed over: showing the launcher would throw.
        Assert.NotNull(LauncherHost.Prepare(settings, new GameSettings(), name => scripted.SkipWhile(a => a != name).Skip(1).FirstOrDefault(), scripted));

        int shown = 0;
        Assert.Null(LauncherHost.Prepare(settings, new GameSettings(), _ => null, [], openSurface: () => { shown++; return new Closed(); }));
        Assert.Equal(1, shown);
        // With the settings saved it is no first run: the missing game shows it again.
        var missing = new GameSettings { Paths = new PathSettings { GameFolder = Path.Combine(_folder, "nowhere") } };
        SettingsFile.Write(settings, missing);
        Assert.Null(LauncherHost.Prepare(settings, missing, _ => null, [], openSurface: () => { shown++; return new Closed(); }));
        Assert.Equal(2, shown);
    }

    [Fact]
    public void A_first_start_without_the_launcher_saves_the_default_settings_beside_the_program()
    {
        string beside = Path.Combine(AppContext.BaseDirectory, SettingsFile.FileName);
        File.Delete(beside);
        try
        {
            Assert.Equal(0, Start("--no-launcher", "--plain-menus", "--max-turns", "2"));
            Assert.True(File.Exists(beside));
        }
        finally
        {
            File.Delete(beside);
        }
    }

    [Fact]
    public void Launcher_pictures_are_drawn_for_every_page()
    {
        string pictures = Path.Combine(_folder, "launcher");

        Assert.Equal(0, Start("--settings", Path.Combine(_folder, "settings.json"), "--launcher-pictures", pictures));

        Assert.Equal(LauncherPicture.Pages.Count, Directory.GetFiles(pictures, "*.png").Length);
    }

    [Fact]
    public void Menu_pictures_of_the_menu_group_are_drawn_with_their_elements()
    {
        string pictures = Path.Combine(_folder, "menus");

        Assert.Equal(0, Start("--settings", Path.Combine(_folder, "settings.json"), "--menu-pictures", pictures, "--groups", "menus"));

        Assert.NotEmpty(Directory.GetFiles(pictures, "*.png"));
        Assert.NotEmpty(File.ReadAllLines(Path.Combine(pictures, "elements.tsv")));
    }

    [Fact]
    public void A_report_recorded_by_another_build_is_refused()
    {
        string settings = Path.Combine(_folder, "settings.json");
        var recorder = new SessionRecorder("another build", "0000000");
        recorder.WalkBegan("{}", showsLoading: false);
        ReportMaker.MakeInGame(settings, recorder, [], "run");
        string report = Assert.Single(Directory.GetFiles(ReportPacker.FolderBeside(settings), "*.zip"));

        Assert.Equal(3, Start("--report", report, "--game", _folder));
    }
}
