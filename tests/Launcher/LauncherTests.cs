/*
 * Drives the launcher's screen and window through scripted inputs over a pretend disk, checking
 * which folders it takes as the game folder, when Play is allowed and which settings it hands
 * back. Context builds each launcher context on that disk's probes, so a folder counts as the game
 * only where every required file sits under /games joined with the game's folder name. Scripted
 * stands in for the window: each Wait hands over the next batch of inputs, and after the batches
 * run out it answers with a close request.
 */
using QUAVIRA.Launcher;
using QUAVIRA.Runner.Menus;
using Xunit;
using LauncherWindow = QUAVIRA.Launcher.Launcher;

namespace QUAVIRA.Tests.Launcher;

public class LauncherTests
{
    const string Games = "/games";
    /// <summary>
    /// The only folder the probes accept as the game.
    /// </summary>
    static readonly string Game = Path.Combine(Games, GameFolders.FolderName);

    /// <summary>A disk that holds the game's required files in <see cref="Game"/> and nothing else.</summary>
    static readonly GameFolderProbes Probes = new(
        path => GameFolders.RequiredFiles.Any(file => path == Path.Combine(Game, file)),
        (_, _) => null, _ => null, [], null);

    /// <summary>
    /// The folder search runs GameFolders.GameFolderIn against Probes, so any path given to the
    /// launcher is looked up on the pretend disk.
    /// </summary>
    static LauncherContext Context(string gameFolder) => new(
        new GameSettings { Paths = new PathSettings { GameFolder = gameFolder, SaveFolder = "" } },
        new Dictionary<string, string>(), "test", LauncherReason.Asked, null,
        folder => GameFolders.GameFolderIn(folder, Probes), () => [], "/settings.json", "/saves");

    /// <summary>A window that hands the launcher one batch of inputs per wait.</summary>
    sealed class Scripted(params LauncherInput[][] batches) : ILauncherSurface
    {
        readonly Queue<LauncherInput[]> _batches = new(batches);
        public int Presented { get; private set; }
        public (int Width, int Height) Size => (640, 360);
        /// <summary>
        /// Counts frames drawn, so a test can check that the window was drawn more than once.
        /// </summary>
        public void Present(ReadOnlySpan<uint> pixels) => Presented++;
        /// <summary>
        /// Batches come out in the order given; an empty queue yields a close request on every
        /// later wait.
        /// </summary>
        public IReadOnlyList<LauncherInput> Wait() => _batches.Count > 0 ? _batches.Dequeue() : [new CloseRequested()];
        public void TextInput(bool on) { }
        public string Clipboard() => "";
        public Func<string, string, string>? PickFolder => null;
        public void Dispose() { }
    }

    static KeyPressed Key(LauncherKey key) => new(key);

    [Fact]
    public void A_folder_without_the_game_is_refused_and_what_it_lacks_is_named()
    {
        var context = Context("");
        var model = new LauncherModel(context);
        var screen = new LauncherScreen(model, context, new Scripted());

        // A path with none of the required files still becomes the game folder setting, but not a
        // playable one.
        screen.Handle(new PathDropped("/elsewhere"));

        Assert.False(model.CanPlay);
        Assert.Equal("/elsewhere", model.GameFolder);
        Assert.Contains("/elsewhere", screen.Message);
        Assert.Contains(GameFolders.RequiredFiles[0], screen.Message);
        // Play stays refused: from the game folder row, four rows down is the Play plate.
        LauncherChoice? choice = null;
        // The ??= keeps the first non-null choice, so Play accepted on any of these keys would
        // still show below.
        foreach (var key in new[] { LauncherKey.Down, LauncherKey.Down, LauncherKey.Down, LauncherKey.Down, LauncherKey.Enter })
            choice ??= screen.Handle(Key(key));
        Assert.Null(choice);
        Assert.StartsWith("Choose the folder", screen.Message);
    }

    [Fact]
    public void The_folder_above_the_game_finds_it_and_playing_keeps_it()
    {
        var surface = new Scripted([new PathDropped(Games)],
            // From the game folder row, four rows down is the Play plate.
            [Key(LauncherKey.Down), Key(LauncherKey.Down), Key(LauncherKey.Down), Key(LauncherKey.Down), Key(LauncherKey.Enter)]);

        var result = new LauncherWindow().Run(Context(""), surface);

        Assert.Equal(LauncherChoice.Play, result.Choice);
        // /games was dropped, yet the folder kept is the game folder found beneath it.
        Assert.Equal(Game, result.Settings.Paths.GameFolder);
        Assert.True(surface.Presented >= 2);
    }

    [Fact]
    public void The_choice_returns_the_settings_as_they_are_at_that_moment()
    {
        var context = Context(Game);
        var page = LauncherPicture.Pages[1];
        var row = SettingRows.OnLauncher(page)[0];
        var stepped = row.Step(context.Settings, 1);
        // Stepping must change the row's value, or the check on the result could pass with no step
        // taken.
        Assert.NotEqual(row.Value(context.Settings), row.Value(stepped));

        // Tab opens the second page on its first row, Right steps that row, Escape leaves.
        var result = new LauncherWindow().Run(context,
            new Scripted([Key(LauncherKey.Tab)], [Key(LauncherKey.Right)], [Key(LauncherKey.Escape)]));

        Assert.Equal(LauncherChoice.Quit, result.Choice);
        // Escape chose Quit, yet the returned settings carry the stepped value, and the game
        // folder is unchanged.
        Assert.Equal(row.Value(stepped), row.Value(result.Settings));
        Assert.Equal(Game, result.Settings.Paths.GameFolder);
    }
}
