using System.Globalization;
using System.Linq;
using QUAVIRA.Recording;
using QUAVIRA.Recording.Marks;
using QUAVIRA.HostApi;
using QUAVIRA.Launcher;
using QUAVIRA.Host.Common.Audio;
using QUAVIRA.Host.Common.Ui;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Flow;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Movies;
using QUAVIRA.Runner.Playthrough;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common;

/// <summary>Turns a run of the game on a host's window: the logo and the intro, the front end or the
/// plain main menu, the save loader when one is asked, New Game, and the walk when one is entered,
/// with the settings, glitch marks and problem reports over them. Everything here takes interfaces,
/// so a scripted run drives the same object.</summary>
internal sealed partial class MenuHost : IDisposable
{
    private readonly ProgramFlow _flow;
    private string _shownName = "";

    public long MaxTurns { get; init; } = long.MaxValue;

    private enum Mode { Logo, Movie, Front, Options, MainMenu, Playing, GameMenu, Marking, Settings, Loading, NewGame, Done }
    private string _movieName = "";
    /// <summary>The picture the most recent movie turn drew, or null when a frame was drawn last.</summary>
    private TextureImage? _shownMovie;
    private Action _afterMovie = () => { };

    /// <summary>New Game's questions screen, built when the screen opens.</summary>
    private ScreenModels? _newGameModels;
    private GameSettings _settings;
    private readonly string _settingsPath;
    private readonly IHostWindow _window;
    private readonly IHostBackend _backend;
    private readonly IWalkDrawing _menuDrawing;
    private readonly MenuFrames _frames;
    private readonly (int W, int H) _picture;
    private readonly bool _endWithWalk;
    private readonly SessionRecorder _recorder = new QUAVIRA.Recording.SessionRecorder(ProductVersion.Text, ProductVersion.Commit);
    private readonly string _run = PendingMarks.NewRun();
    /// <summary>A script's words keyed by the walk frame about to run.</summary>
    private readonly Dictionary<uint, string[]> _scriptedMenus;

    /// <summary>A script's words keyed by the host's turn about to run, whatever the screen.</summary>
    private readonly Dictionary<long, string[]> _scriptedTurns = new();
    private readonly FrameClock _turnClock;
    private readonly string? _skinFile;
    private WalkSession? _session;
    private Mode _mode = Mode.MainMenu;
    private Mode _settingsFrom;
    private ListMenu _list;
    private SettingsMenu? _settingsMenu;
    private readonly IGameSound _sound;
    private readonly MusicSession _music;
    private (int X, int Y)? _settingsPointer;
    private readonly FrameClock _musicClock = new(0, 0, LongestTurnMs, null);
    private readonly FrontScreen? _front;
    private readonly string _introOff;
    private uint _logoMs;
    private readonly Queue<MenuKey> _scriptedKeys = new();
    private readonly Queue<(int X, int Y, bool Press)> _scriptedClicks;
    private int _scriptTurns;
    private const int ClickEveryTurns = 40;
    /// <summary>Where a scripted run's last click landed (the pointer stands there until the next one).</summary>
    private (int X, int Y)? _scriptedAt;
    private const string IntroOffName = "INTROOFF.DAT";
    private const uint LogoMs = 3500;
    private const uint LongestTurnMs = 100;
    private const int IdleMs = 15;
    private ScreenFrame _lastFront;
    /// <summary>A scripted run's clock: every call moves on by the same step, so the time a screen
    /// takes in a turn does not depend on how fast the machine ran it.</summary>
    private static FrameClock ScriptedClock()
    {
        double wall = 0;
        // Each call moves the wall clock on by 45 ms, so every scripted turn lasts the same time:
        // three calls read 45, 90 and 135.
        return new FrameClock(0, 1, LongestTurnMs, () => wall += 45);
    }
    /// <summary>
    /// This keeps the skin's effects in step with the scripted clock, at 45 ms a host turn. At turn
    /// 10 the effects stand at 450 ms.
    /// </summary>
    private double ScriptedEffectsMs() => _turns * 45;
    private const uint ScriptedSeed = 1;
    private readonly bool _scripted;
    private long _turns;
    private int _marksMade;
    /// <summary>A glitch mark being typed: the pause and its note. Null when no mark is being typed.</summary>
    private MarkDraft? _marking;
    private Mode _markFrom;
    /// <summary>Inspect mode: the box shows the facts of the pieces under the pointer.</summary>
    private bool _inspecting;
    private (string Text, long Until)? _notice;
    private const long NoticeMs = 3000;
    /// <summary>The window a menu or the settings froze underneath.</summary>
    private IMarkSurface? _pausedUnder;
    /// <summary>What the frozen window shows of its settings turn: the menu layered over it.</summary>
    private Action<ICanvas>? _menuLayer;
    /// <summary>The hash of the screen when the settings opened, to check they left it as it was.</summary>
    private ulong? _hashBefore;
    private bool _scriptSettings, _scriptLook, _scriptMenu, _scriptEscape;
    private readonly PlaythroughView? _playView;
    private readonly PlaythroughScript? _playthrough;
    private TypedKeys _playTyped;
    private ScreenFrame _lastScreen;
    /// <summary>What the last drawn frame holds, whichever window showed it (the walk's, a
    /// menu's, a movie's).</summary>
    private IMarkSurface? Surface() {
        // A mark being typed keeps its own surface, so a shot taken during marking shows the
        // paused window and not the marking layer.
        if (_marking is { } m) return m.Surface;
        if (_session is { } w && _mode == Mode.Playing) return w;
        // the settings screen froze a window underneath and layers the menu on it: the shot
        // is the window the turn came from with that layer, not the settings frame itself
        if (_mode is Mode.GameMenu or Mode.Settings && _pausedUnder is { } under
            && _menuLayer is { } layer)
            return new MenuOverView(under, layer,
                (_mode == Mode.Settings ? "settings" : "in-game menu") + " over " + under.ScreenName);
        if (_shownDrawing is not { } drawing) return null;
        // These are copied into locals, so the paint draws what the fields hold now even after
        // later turns move them on.
        var frame = _shownFrame; var picture = _shownMovie;
        var paint = picture is not null ? (Action<(int, int)>)(_ => drawing.Movie(picture))
            : cursor => drawing.Screen(frame, cursor);
        return new ScreenView(_window, drawing,
            picture is not null ? _shownName : $"{_shownName}: {frame.Kind}",
            RecordingLine(), picture is null, paint);
    }

    /// <summary>Where the mark is made, as a line of the picture: which walk and frame the recording
    /// stands at, or that no walk has been reached yet.</summary>
    private string RecordingLine() {
        var (walk, frame, _) = _recorder.Position;
        // Walk 0 means the recording has not yet reached a walk.
        return walk == 0 ? "outside a walk, before this run's first walk: the recording holds no frame of this screen (a replay cannot reach it)"
                         : $"outside a walk: the recording stands at the end of walk {walk}, frame {frame}; it holds no frame of this screen (a replay reaches that frame, not this screen)";
    }
    public MenuHost(IHostBackend backend, GameSettings settings, string settingsPath, (int W, int H) picture, bool endWithWalk, MenuLayout layout, string? menuScript, string? skinFile = null, bool plainMenus = false, string? clickScript = null, int playthrough = 0)
    {
        _settings = settings;
        _skinFile = skinFile;
        _settingsPath = settingsPath;
        _picture = picture;
        _endWithWalk = endWithWalk;
        _frames = new MenuFrames(new MenuScreens(layout));
        _scriptedMenus = ParseMenuScript(menuScript);
        var display = settings.Display;
        // the software renderer is chosen by telling the window not to make a GPU context
        var wantsGpu = display.Renderer != "cpu";
        _backend = backend;
        _window = backend.OpenWindow("Wizards & Warriors", display, wantsGpu);
        // Esc belongs to the game's menu, not to quitting: the window turns off its own
        // quit-on-Esc reading, so the Esc key reaches the walk and each menu screen.
        _window.EscapeQuits = false;
        _window.BindKeys(settings.Keys);
        if (wantsGpu)
        {
            var fault = backend.StartGpu(_window, display);
            if (fault is not null) Console.WriteLine("no GPU renderer: " + fault + "; the software renderer draws");
        }
        // Any of the three scripts makes the run scripted. That fixes the clock and the seed-like
        // recorder clock, and skips the logo wait.
        _scripted = menuScript is not null || clickScript is not null || playthrough > 0;
        _menuDrawing = Drawing(GameFiles, [], [], null);
        // A scripted run takes the fixed-step clock. A run by hand paces itself by the window's
        // refresh rate.
        _turnClock = _scripted ? ScriptedClock() : new FrameClock(FrameClock.RefreshMs(_window.RefreshRate, _menuDrawing.WaitsForRefresh), 1, LongestTurnMs, null);
        _sound = backend.OpenSound(GameFiles, settings.Sound, Environment.GetCommandLineArgs().Contains("--no-sound"));
        _music = MusicSession.Of(GameFiles, withMusic: true);
        // The intro marker sits beside the settings file. "." stands in when the path has no
        // directory part.
        _introOff = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_settingsPath)) ?? ".", IntroOffName);
        // The front end is used only when plain menus are not asked for and the game folder
        // exists. Otherwise the plain main menu starts at once.
        _front = plainMenus || !Directory.Exists(settings.Paths.GameFolder) ? null : FrontScreen.Open(GameFiles);
        _mode = _front is null ? Mode.MainMenu : Mode.Logo;
        _flow = new ProgramFlow(GameFiles,
            _recorder.Folder(new DirectorySaveFolder(SaveFolder, workFolder: WorkFolder)),
            _recorder.Clock(_scripted ? () => 1u : () => (uint)Environment.TickCount),
            _front) { Settings = Played(settings), StartNote = _recorder };
        _playView = new PlaythroughView(_flow);
        _list = MainList();
        // With the front end, the music starts after the logo or the intro instead.
        if (_front is null) _music.Start();
        _playthrough = playthrough <= 0 ? null : new PlaythroughScript(_playView,
            playthrough) { Noted = Console.WriteLine };
        // A scripted run skips the logo's wait.
        _logoMs = _scripted ? 0 : LogoMs;
        _scriptedClicks = ParseClicks(clickScript);
    }

    /// <summary>
    /// A new file view is built on every read, so it follows the game folder of the settings in
    /// hand.
    /// </summary>
    private DirectoryGameFiles GameFiles => new DirectoryGameFiles(_settings.Paths.GameFolder, null);

    private string SaveFolder => _settings.Paths.SaveFolder.Length > 0
        ? _settings.Paths.SaveFolder
        : SettingsFile.DefaultSaveFolder(_settingsPath);

    /// <summary>Saves kept inside the game's own folder keep their work files beside the settings instead.</summary>
    private string WorkFolder
    {
        get
        {
            var gameFolder = GameFolders.GameFolderIn(_settings.Paths.GameFolder, LauncherHost.Probes);
            // Work files go beside the settings only when the save folder lies inside a found game
            // folder. Otherwise they share the save folder.
            return gameFolder is null || !GameFolders.IsInside(SaveFolder, gameFolder)
                ? SaveFolder
                : SettingsFile.DefaultSaveFolder(_settingsPath);
        }
    }

    /// <summary>Plays a walk in the window, noting in the recording when the walk did not come from
    /// the flow.</summary>
    public void Play(WalkGame game, IWalkDrawing drawing, WalkWindowOptions options)
    {
        // The note goes into the recording before the walk starts, so a replay knows this walk did
        // not come from the flow.
        if (_flow.Walk != game) _recorder.FromElsewhere("a walk made by the command line");
        _flow.Play(game);
        game.Music = _music;
        _recorder.WalkBegan(RecordedSettings(), game.ShowsLoading);
        _session = new WalkSession(_window, drawing, game, options, _sound) { Recorder = _recorder,
            TacticalPick = _settings.Camera.TacticalPick, DebugViews = _settings.Camera.DebugViews,
            Redraw = (models, bitmaps) => Drawing(GameFiles, models, bitmaps, null), Files = GameFiles };
        _mode = Mode.Playing;
    }

    public IWalkDrawing Drawing(IGameFiles files, IReadOnlyList<string> modelNames,
        IReadOnlyList<string> bspNames, int? clock)
    {
        var assets = new SceneAssets(files);
        var drawing = _backend.WindowDrawing(_window, assets, modelNames, bspNames,
            _picture, _settings.Display.Gamma, clock);
        InterfaceSkin.Attach(drawing, files, _skinFile, _settings.Display,
            _scripted ? ScriptedEffectsMs : null);
        InterfaceSkin.Apply(drawing.Skin, _settings);
        if (drawing.Skin is { } preview) preview.Effects = true;
        _window.SystemCursor(drawing.Skin is not { DrawsPointer: true });
        return drawing;
    }

    private (int X, int Y) Pointer(IWalkDrawing drawing) =>
        drawing.ToScreen(_window.MousePixel.X, _window.MousePixel.Y, _window.Pixels);

    private void HostSoundTurn()
    {
        var ms = _musicClock.Next();
        // Only one screen's sounds are taken a turn. The options book wins over New Game, and New
        // Game wins over the front end.
        var sounds = _options?.TakeSounds() ?? _flow.NewGame?.TakeSounds() ?? _front?.TakeSounds() ?? default(SoundFrame);
        // While a walk exists, its game drives the music. Otherwise the host's music session does.
        _sound.Play(sounds, _session is { } walk ? walk.Game.MusicTurn(ms) : _music.Turn(ms));
    }

    private void PlayTurn()
    {
        var walk = _session!;
        // MenuAsked runs first, so the request is taken this turn even when the walk keeps Esc for
        // itself.
        if (MenuAsked() && !walk.TakesEscape)
        {
            // In a walk's own screen, Esc opens the settings over it instead of the in-game menu.
            if (walk.InScreen) OpenSettings();
            else
            {
                _list = ListMenu.InGame(walk.Game.CanSave);
                _pausedUnder = walk;
                Console.WriteLine($"menu: the in-game menu opens before frame {walk.Played} (the walk paused)");
                Enter(Mode.GameMenu);
            }
            return;
        }
        walk.FollowTheLevel();
        if (walk.Step())
        {
            // These checks run after Step, so Played already counts the frame just run.
            if (MarkAt is { } mark && !mark.ByTurn && mark.Frame == walk.Played) ScriptedMark(walk);
            if (ReportAt is { } report && !report.ByTurn && report.Frame == walk.Played) MakeReport();
            OpenOptionsIfAsked();
            PlayEndingIfAsked();
        }
        else
        {
            EndWalk();
            // The next screen depends on how the host was started: with endWithWalk the run ends,
            // otherwise it goes back to a menu.
            if (_endWithWalk) Enter(Mode.Done); else BackToMenu();
        }
    }
    private void MenuTurn()
    {
        var typed = new List<MenuKey>(_window.TakeMenuKeys());
        // Scripted start keys arrive one per menu turn, after the keys typed by hand.
        if (_scriptedKeys.Count > 0) typed.Add(_scriptedKeys.Dequeue());
        var pointer = Pointer(MenuDrawing);
        // The pick is asked only when the window reports a click. Otherwise there is no command
        // from the pointer.
        var click = _window.TakeClick() ? _frames.Pick(pointer.X, pointer.Y) : ((MenuCommand, int)?)null;
        if (_mode == Mode.Settings)
        {
            // the pointer rests where the game's pointer rests: only when it moves, since a
            // staying pointer would take the value a keyboard move must be able to change
            HoverSettings(pointer);
            SettingsTurn(typed, click);
        }
        else
        {
            // A click's command wins. Then the first key that gives a command wins, and the keys
            // after it are pressed no more this turn.
            var pushed = click is { } at ? _list.Click(at.Item1) : default;
            foreach (var key in typed) pushed = pushed != default ? pushed : _list.Press(key);
            Act(pushed);
        }
        // The screen is drawn only if the turn left the host in a menu. Act may already have moved
        // on to a walk or another screen.
        if (_mode is Mode.MainMenu or Mode.GameMenu or Mode.Settings)
        {
            var place = _mode == Mode.Settings ? _frames.Frame(_settingsMenu!) : _frames.Frame(_list);
            ShowMenu(place, _mode switch { Mode.GameMenu => "in-game menu", Mode.Settings => "settings",
                _ => "plain main menu" });
            Rest();
        }
    }

    private void HoverSettings((int X, int Y) pointer)
    {
        if (_settingsPointer == pointer) return;
        _settingsPointer = pointer;
        var (command, arg) = _frames.Pick(pointer.X, pointer.Y);
        _settingsMenu!.Hover(command is MenuCommand.Row or MenuCommand.Decrease or MenuCommand.Increase ? arg : null);
    }

    private void SettingsTurn(List<MenuKey> keys, (MenuCommand, int)? click)
    {
        var menu = _settingsMenu!;
        // a rebinding reads the next key's name, the same names a stored binding saves; Back cancels it
        var keyName = _window.TakeKeyName();
        // While a key is being bound, only Back or the next key name reaches the menu. Clicks and
        // other keys are dropped.
        if (menu.Binding is not null)
        {
            if (keys.Contains(MenuKey.Back)) menu.Press(MenuKey.Back);
            else if (keyName is not null) menu.KeyPressed(keyName);
            return;
        }
        if (click is var (command, arg)) menu.Do(command, arg);
        foreach (var key in keys) menu.Press(key);
        if (menu.Closed) CloseSettings();
    }

    private void Act(MenuCommand command)
    {
        switch (command)
        {
            // Continue acts only when a save exists. Otherwise no case matches and the press does
            // nothing.
            case MenuCommand.Continue when _flow.Folder.Newest() is not null:
                Follow(() => _flow.Continue(), makesWalk: true);
                break;
            // New starts from the configured new-game save only when NewGameStart finds it.
            // Otherwise the next case opens New Game's questions.
            case MenuCommand.NewGame when _settings.Paths.NewGameSave.Length > 0
                                      && NewGameStart.Find(_settings.Paths.NewGameSave, _settings.Paths.GameFolder) is { } start:
                Follow(() => _flow.StartFromSave(File.ReadAllBytes(start)), makesWalk: true);
                break;
            case MenuCommand.NewGame:
                BeginNewGame(false);
                break;
            // During a walk, Load opens the game's own save and load screen and goes back to the
            // walk. Outside one, the flow's load screen opens.
            case MenuCommand.Load when _session is { } walk:
                _recorder.Note("load-screen");
                walk.Game.OpenSaveLoadScreen(true);
                Resume();
                break;
            case MenuCommand.Load:
                Follow(() => _flow.OpenLoad(false));
                break;
            // Save has a case only with a walk. From the main menu it does nothing.
            case MenuCommand.Save when _session is { } writer:
                _recorder.Note("save-screen");
                writer.Game.OpenSaveLoadScreen(false);
                Resume();
                break;
            case MenuCommand.Settings: OpenSettings();
                break;
            case MenuCommand.Back: Resume();
                break;
            case MenuCommand.MainMenu: EndWalk();
                BackToMenu();
                break;
            case MenuCommand.Quit: Enter(Mode.Done);
                break;
        }
    }
    private void LoadTurn()
    {
        var load = _flow.Load;
        // The load screen keeps Esc when it takes it itself, for example to close a dialog of its
        // own.
        if (MenuAsked() && !load.TakesEscape) { OpenSettings(); return; }
        var ms = _turnClock.Next();
        var (x, y, buttons) = PointerTurn(_menuDrawing);
        var frame = load.Turn(x, y, buttons, ms, TypedTurn());
        _lastScreen = frame;
        _menuDrawing.Values = load.Values;
        Show(_menuDrawing, frame, "load screen", CursorOf(_menuDrawing));
        if (!load.Closed) { Rest(); return; }
        // The loading notice is shown only when a save was chosen. A load screen left without one
        // just falls back.
        Follow(_flow.LoadTurned, makesWalk: load.Chosen is not null);
    }
    private void BeginNewGame(bool atHub) => Follow(() => _flow.BeginNewGame(atHub));

    private void NewGameTurn()
    {
        var newGame = _flow.NewGame!;
        var typed = MenuAsked();
        // Esc opens the settings here only with the front end. From the plain menu it leaves New
        // Game, as quitAsked below shows.
        if (typed && _front is not null && !newGame.Town.TakesEscape) { OpenSettings(); return; }
        var ms = _turnClock.Next();
        var (x, y, buttons) = PointerTurn(_menuDrawing);
        var frame = newGame.Turn(x, y, buttons, ms, TypedTurn().ToArray());
        _lastScreen = frame;
        // the options book opens when the hub asks for it, drawn over the hub or the question in hand
        if (OpenOptionsIfAsked()) return;
        // The models are built once per New Game and dropped in Follow when the flow leaves New
        // Game.
        _newGameModels ??= new ScreenModels(newGame.Town.Files);
        _menuDrawing.Members = TownPanels.Of(newGame.Town.PartyFrame());
        _menuDrawing.Values = ScreenValues.Town(newGame.Town) with { Models = _newGameModels.Of(newGame.Town, ms) };
        Show(_menuDrawing, frame, "new game", CursorOf(_menuDrawing));
        // falling back out of New Game with Esc — reached from the plain main menu, not from the
        // front end's hub — walks back to the menu
        var quitAsked = newGame.World is null && !newGame.LoadAsked && !newGame.Quit && _front is null && typed;
        Follow(() => _flow.NewGameTurned(quitAsked), makesWalk: newGame.World is not null);
        // The idle step is taken only while New Game is still the stage, because a walk just
        // entered runs at once.
        if (_flow.Stage == ProgramStage.NewGame) Rest();    // the questions ride the turn's own idle step
    }

    /// <summary>Run a move of the flow, falling back to the menu with a notice when it cannot start,
    /// then enter the screen the flow's stage now asks for.</summary>
    private void Follow(Action move, bool makesWalk = false)
    {
        var before = _flow.Stage;
        if (makesWalk)
        {
            // The notice is drawn before the move runs, so the window shows it while a walk is
            // being built.
            _list.Notice = "Loading...";
            var frame = _frames.Frame(_list);
            Show(_menuDrawing, frame, "loading");
        }
        try { move(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _list.Notice = "Cannot start: " + e.Message;
            Console.WriteLine("cannot start: " + e.Message);
            if (_front is not null) BackToMenu();
        }
        // If the stage did not change, nothing more is entered. A failed move has already set its
        // screen above.
        if (_flow.Stage == before) return;
        // When the flow has left New Game, the menu drawing drops the party panels and models.
        // Otherwise the next screen would draw them.
        if (_flow.NewGame is null) { _menuDrawing.Members = []; _menuDrawing.Values = PanelValues.Empty; _newGameModels = null; }
        if (before == ProgramStage.Front) _turnClock.Restart();
        switch (_flow.Stage)
        {
            // The menu is set back first, so the front end or list is fresh for when the walk
            // ends. Play then switches the mode to Playing.
            case ProgramStage.Walk: BackToMenu(); PlayFlowWalk(); break;
            case ProgramStage.NewGame: Enter(Mode.NewGame); break;
            case ProgramStage.Load: Enter(Mode.Loading); break;
            default: BackToMenu(); break;
        }
    }

    /// <summary>Plays the walk the flow just made, with the playthrough's input when one drives the game.</summary>
    private void PlayFlowWalk()
    {
        var walk = _flow.Walk!;
        // Walks from the flow show the loading picture, unlike walks handed to Play directly.
        walk.ShowsLoading = true;
        var options = new WalkWindowOptions(uint.MaxValue, _playthrough is not null, _ => NextPlaythroughInput(),
            1, null, 0, CameraOf(_settings.Camera.StartView), true, true, false, null);
        Play(walk, Drawing(GameFiles, walk.ModelNames, walk.BspNames, null), options);
        // Play sets the mode without Enter. The input typed while the walk was built is forgotten
        // here instead, so it does not reach the walk.
        _window.ForgetInput();
    }

    private void Apply(GameSettings settings, IReadOnlyList<string> atRestart)
    {
        var before = _settings;
        _settings = settings;
        _flow.Settings = Played(settings);
        // The file is written before the window changes, so a failing resize leaves the new
        // settings stored.
        SettingsFile.Write(_settingsPath, settings);
        // the display changes go to the window, then the drawings take the gamma and the skin
        if (settings.Display.Width != before.Display.Width || settings.Display.Height != before.Display.Height)
            _window.Resize(settings.Display.Width, settings.Display.Height);
        if (settings.Display.Fullscreen != before.Display.Fullscreen)
            _window.FullScreen(settings.Display.Fullscreen);
        _window.BindKeys(settings.Keys);
        // A drawing may be missing, since there is no session drawing outside a walk. Both loops
        // skip a null.
        foreach (var drawing in new[] { _menuDrawing, _session?.Drawing })
            drawing?.SetGamma(settings.Display.Gamma);
        foreach (var drawing in new[] { _menuDrawing, _session?.Drawing }) InterfaceSkin.Apply(drawing?.Skin, settings);
        _sound.Use(settings.Sound);
        if (_session is { } walk)
        {
            walk.TacticalPick = settings.Camera.TacticalPick;
            walk.DebugViews = settings.Camera.DebugViews;
            _recorder.SettingsChanged(RecordedSettings());
            // The walk takes the played form of the settings, which differs from the stored form
            // under a script.
            SettingsToWalk.ApplyTo(_flow.Settings, walk.Game);
        }
        Console.WriteLine("settings: written to " + _settingsPath +
                          (atRestart.Count > 0 ? "; at the next start: " + string.Join(", ", atRestart) : ""));
        // The main list is rebuilt only outside a walk. In a walk the in-game list stays as it is.
        _list = _session is null ? MainList() : _list;
    }

    /// <summary>The settings the game plays with: under a script, the scripted run's form of them;
    /// otherwise the settings as they are.</summary>
    private GameSettings Played(GameSettings settings)
    {
        if (!_scripted) return settings;
        return settings.ForScriptedRun();
    }
    private void Resume()
    {
        _pausedUnder = null;
        _session?.Resumed();
        Console.WriteLine($"menu: the walk resumes at frame {_session?.Played}");
        Enter(Mode.Playing);
    }
    /// <summary>
    /// Every screen change drops the window's pending input and any scripted Esc, so neither
    /// carries over into the new screen.
    /// </summary>
    private void Enter(Mode mode) { _mode = mode; _window.ForgetInput(); _scriptEscape = false; }

    private void EndWalk()
    {
        // This may be called more than once (a walk's end, Run's end, Dispose). Only the first
        // call with a session acts.
        if (_session is null) return;
        _recorder.Note("walk-ended");
        _pausedUnder = null;
        // The flow learns of the end before the session reports and is disposed.
        _flow.WalkEnded();
        _session.Report();
        _session.Dispose();
        _session = null;
        _sound.Silence();
    }
    private void BackToMenu()
    {
        if (_front is { } front)
        {
            front.Reopen();
            Console.WriteLine("front: the main menu");
            Enter(Mode.Front);
            return;
        }
        _list = MainList();
        Enter(Mode.MainMenu);
    }
    /// <summary>
    /// Any name but "overhead" or "behind" gives the party camera.
    /// </summary>
    public static CameraMode CameraOf(string name) =>
        name == "overhead" ? CameraMode.Overhead : name == "behind" ? CameraMode.Behind : CameraMode.Party;
    public void Dispose()
    {
        // The walk ends before the flow, and the backend and window are disposed last among their
        // users.
        EndWalk();
        _flow.End();
        _menuDrawing.Dispose();
        _backend.Dispose();
        _music.Stop();
        // After Stop, one last play hands the music's remaining output to the sound before the
        // sound is disposed.
        _sound.Play(default, _music.Take());
        _sound.Dispose();
        _window.Dispose();
    }
    private static Queue<(int X, int Y, bool Press)> ParseClicks(string? script)
    {
        // "X,Y" presses there; "@X,Y" only rests the cursor there
        return new((script ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(c =>
            (!c.StartsWith('@'), c.TrimStart('@').Split(','))).Select(c =>
            (int.Parse(c.Item2[0], CultureInfo.InvariantCulture), int.Parse(c.Item2[1], CultureInfo.InvariantCulture),
            c.Item1)));
    }
    private (short X, short Y, PointerButtons Button) PointerTurn(IWalkDrawing drawing)
    {
        if (_playthrough is not null) return PlaythroughPointer();
        // After a scripted click the pointer stays where it landed, not where the mouse is.
        var spot = _scriptedAt ?? Pointer(drawing);
        // The window's buttons are taken every turn, even on a scripted turn, so they do not build
        // up.
        var button = _window.TakePointer() | _window.TakeWheelButtons();
        // The counter moves only while clicks wait. Each click fires on every 40th pointer turn:
        // the first on the 40th, the next on the 80th.
        if (_scriptedClicks.Count > 0 && ++_scriptTurns % ClickEveryTurns == 0)
        {
            var (x, y, press) = _scriptedClicks.Dequeue();
            Console.WriteLine($"menu: a scripted {(press ? "click" : "rest")} at {x},{y}");
            _scriptedAt = (x, y);
            return ((short)x, (short)y, press ? PointerButtons.LeftPressed : PointerButtons.None);
        }
        return ((short)spot.X, (short)spot.Y, button);
    }

    private (int X, int Y) CursorOf(IWalkDrawing drawing)
    {
        if (_scriptedAt is not { } spot) return _window.MousePixel;
        // the scripted spot is a screen point: it goes back to the window through the drawing's scale
        var (width, height) = _window.Pixels;
        // The scale is measured by mapping the centre and a point 64 pixels off it. If 64 window
        // pixels become 32 screen units, a spot 10 units right of the centre lands 20 pixels right
        // of it.
        var origin = drawing.ToScreen(width / 2, height / 2, _window.Pixels);
        var step = drawing.ToScreen(width / 2 + 64, height / 2 + 64, _window.Pixels);
        // Math.Max keeps a scale that maps 64 pixels to no units from dividing by zero.
        return (width / 2 + (spot.X - origin.X) * 64 / Math.Max(1, step.X - origin.X),
            height / 2 + (spot.Y - origin.Y) * 64 / Math.Max(1, step.Y - origin.Y));
    }

    private static (uint Frame, int X, int Y, string Note, bool ByTurn)? ParseMarkAt(string? text)
    {
        // The format is "120:300,200:note" for a walk frame or "t40:300,200:note" for a host turn.
        // The split keeps any further colons in the note, and anything else gives null.
        var field = text?.Split(':', 3);
        var byTurn = field is { Length: 3 } && field[0].StartsWith('t');
        return field is { Length: 3 } && uint.TryParse(byTurn ? field[0][1..] : field[0], out var frame)
            && field[1].Split(',') is [var xText, var yText] &&
            int.TryParse(xText, out var x) && int.TryParse(yText, out var y)
            ? (frame, x, y, field[2], byTurn)
            : null;
    }
    /// <summary>A scripted problem report: at that walk frame, or at that host turn when ByTurn.</summary>
    public (uint Frame, bool ByTurn)? ReportAt { get; init; }
    /// <summary>Where the marks' pictures are kept on disk (null to keep them in memory only).</summary>
    public string? MarkPictureFolder { get; init; }
    /// <summary>A scripted glitch mark: at that walk frame, or at that host turn when ByTurn, a mark at
    /// X,Y with the note.</summary>
    public (uint Frame, int X, int Y, string Note, bool ByTurn)? MarkAt { get; init; }

    /// <summary>One scripted mark, driven like a typed one: the same drafts, the same pictures in
    /// memory, and — when a mark folder is given — the pictures on disk, so a scripted mark is
    /// checkable without typing anything.</summary>
    private void ScriptedMark(IMarkSurface surface)
    {
        var (_, x, y, note, _) = MarkAt!.Value;
        // First a plain redraw, then one with the inspect box over the spot, so inspect.png holds
        // only the box.
        surface.Inspecting = true;
        surface.DrawAgain((x, y), null);
        surface.DrawAgain((x, y), surface.InspectOver((x, y)));
        SavePicture(surface, "inspect.png");
        // Inspect is turned off before BeginMark, so the mark's screenshot has no inspect box.
        surface.Inspecting = false;
        BeginMark(surface);
        var draft = _marking!;
        var point = surface.ScreenPoint((x, y));
        // The spot needs the index of the draw it was made on, so the draw comes before AddSpot,
        // as in MarkTurn.
        var index = surface.DrawAgain((x, y), canvas => MarkLayer(canvas, draft, point));
        draft.AddSpot((x, y), index);
        draft.Type(note);
        // The layer is redrawn after typing, so marker.png shows the note.
        surface.DrawAgain((x, y), canvas => MarkLayer(canvas, draft, point));
        SavePicture(surface, "marker.png");
        // Enter finishes the draft the way a typed Enter does, which adds the mark and ends the
        // marking.
        Keyed(draft, '\r');
    }

    /// <summary>One of a scripted mark's pictures, written to the mark picture folder when one is given.</summary>
    private void SavePicture(IMarkSurface surface, string name)
    {
        if (MarkPictureFolder is not { } folder) return;
        Directory.CreateDirectory(folder);
        var (width, height, pixels) = surface.Drawing.Picture;
        File.WriteAllBytes(Path.Combine(folder, name), PngWriter.Encode(width, height, pixels));
    }

    /// <summary>The inspect key turns the inspect box on and off; the mark key pauses on a glitch mark
    /// when a picture is drawn.</summary>
    private void InspectKeys()
    {
        // Both requests are taken every turn, even when the run is done, so they do not wait for a
        // later turn.
        var inspect = _window.TakeInspectAsked();
        var mark = _window.TakeMarkAsked();
        if (_mode == Mode.Done || (!inspect && !mark)) return;
        if (inspect)
        {
            _inspecting = !_inspecting;
            Console.WriteLine("inspect: the box is " + (_inspecting ? "on" : "off"));
            if (_inspecting && Surface() is null) Say("inspect: nothing is drawn yet; the box shows with the first picture");
        }
        // A mark key pressed while marking is ignored. The draft in hand stays.
        if (mark && _mode != Mode.Marking)
        {
            if (Surface() is { } surface) BeginMark(surface);
            else Say("mark: nothing is drawn yet; try again when a picture shows");
        }
    }
    private void Say(string text) { Console.WriteLine(text); _notice = (text, Environment.TickCount64 + NoticeMs); }

    private IWalkDrawing? _shownDrawing;
    private ScreenFrame _shownFrame;

    /// <summary>The inspect box over the drawn screen, when inspect mode is on and a frame is drawn,
    /// and the notice while it lasts.</summary>
    private void ApplyOverlay()
    {
        if (_session is { } walk) walk.Inspecting = _inspecting;
        // A walk and a mark draw their own inspect box. The host's box and notice are laid over
        // other screens only.
        if (_mode is Mode.Playing or Mode.Marking) return;
        var drawing = _session?.Drawing ?? _menuDrawing;
        var box = _inspecting && _shownDrawing is not null ? Surface()?.InspectOver(_window.MousePixel) : null;
        // A notice shows until its end time on the 64-bit tick count, NoticeMs after Say.
        var notice = _notice is { } shown && Environment.TickCount64 < shown.Until ? shown.Text : null;
        drawing.Over = box is null && notice is null ? null : canvas =>
        {
            box?.Invoke(canvas);
            if (notice is not null) InterfaceFacts.Box(canvas, drawing.Skin, [notice], (8, 440), 0);
        };
    }

    private void BeginMark(IMarkSurface surface)
    {
        surface.Inspecting = _inspecting;
        // the picture is a copy, so the frames drawn while the note is typed leave it as it was
        var shot = surface.Screenshot();
        (int, int, byte[])? picture = shot is { } taken ? (taken.Item1, taken.Item2, (byte[])taken.Item3.Clone()) : null;
        _marking = new MarkDraft(_recorder.Position, picture, surface.CameraLine(), surface.ScreenName,
            surface.RendererName, _window.Pixels, surface);
        // The screen the mark came from is kept, so EndMark goes back to it.
        _markFrom = _mode;
        _window.TextInput(true);
        Console.WriteLine($"mark: the game is paused at {surface.ScreenName} (recording: walk {_marking.At.Item1}, frame {_marking.At.Item2})");
        if (picture is null) Say("mark: no picture yet, the mark holds no screenshot");
        Enter(Mode.Marking);
    }

    private void MarkTurn()
    {
        var marking = _marking!;
        var surface = marking.Surface;
        marking.Type(_window.TakeText());
        foreach (var key in _window.TakeTyped())
            if (Keyed(marking, key)) return;
        var clicked = _window.TakeClick();
        var removes = _window.TakeRightClick();
        var pointer = _window.MousePixel;
        // A right click removes its spot before the redraw, so the removed spot is not drawn.
        if (removes) marking.RemoveSpotAt(pointer);
        var screenPoint = surface.ScreenPoint(pointer);
        var index = surface.DrawAgain(pointer, canvas => MarkLayer(canvas, marking, screenPoint));
        // A new spot takes the index of the draw just made, so its facts match that picture.
        if (clicked) marking.AddSpot(pointer, index);
        Rest();
    }

    private bool Keyed(MarkDraft marking, char key)
    {
        switch (marking.Key(key))
        {
            case MarkOutcome.Added:
                AddMark(marking);
                EndMark();
                return true;
            case MarkOutcome.Dropped:
                Console.WriteLine("mark: dropped");
                EndMark();
                return true;
            default:
                return false;
        }
    }

    private static void MarkLayer(ICanvas canvas, MarkDraft marking, (int X, int Y) pointer)
    {
        var surface = marking.Surface;
        var skin = surface.Drawing.Skin;
        foreach (var spot in marking.Spots)
        {
            if (skin?.Placement is not null) skin.InspectCross(canvas, (spot.ScreenX, spot.ScreenY));
            else
            {
                // Without a skin placement, the cross is 12 window pixels wide and tall around the
                // spot.
                canvas.Fill(spot.WindowX - 6, spot.WindowY, spot.WindowX + 6, spot.WindowY, (255, 90, 60));
                canvas.Fill(spot.WindowX, spot.WindowY - 6, spot.WindowX, spot.WindowY + 6, (255, 90, 60));
            }
        }
        InterfaceFacts.Box(canvas, skin, marking.BoxLines(InterfaceFacts.Measure(skin)), (-14, -14), 440);
        if (surface.Inspecting)
            InterfaceFacts.Box(canvas, skin, surface.FactsAt(pointer, surface.LastPick).Lines(), pointer, 0);
    }

    /// <summary>Write one finished mark down where the next report finds it, with its pictures.</summary>
    private void AddMark(MarkDraft marking)
    {
        // Marks are numbered from 1 in each host run. The picture and crop names come from the
        // number.
        var number = ++_marksMade;
        var files = new Dictionary<string, byte[]>();
        var pictureName = "";
        if (marking.Picture is { } picture)
        {
            pictureName = MarkBook.PictureName(number);
            files[pictureName] = PngWriter.Encode(picture.Item1, picture.Item2, picture.Item3);
        }
        var spots = new List<MarkSpot>();
        // Crops are numbered from 1 within a mark.
        foreach (var (spot, index) in marking.Spots.Select((s, i) => (s, i + 1)))
        {
            var cropName = "";
            if (marking.Picture is { } shot)
            {
                cropName = MarkBook.CropName(number, index);
                files[cropName] = MarkPictures.Crop(shot.Item3, shot.Item1, shot.Item2,
                    (double)spot.WindowX / Math.Max(1, marking.Window.Item1),
                    (double)spot.WindowY / Math.Max(1, marking.Window.Item2));
            }
            spots.Add(new MarkSpot(spot.WindowX, spot.WindowY, spot.ScreenX, spot.ScreenY, cropName, spot.Facts));
        }
        var mark = new GlitchMark(number, marking.At.Item1, marking.At.Item2,
            marking.At.Item3.ToString("X16", CultureInfo.InvariantCulture), marking.Note.Text, marking.Renderer,
            marking.Window.Item1, marking.Window.Item2, marking.Screen, marking.Camera, pictureName, spots);
        try
        {
            PendingMarks.Save(_settingsPath, _run, mark, files);
            Console.WriteLine($"mark: {number} added ({spots.Count} spot(s)) and kept on disk for the next report: {mark.Note}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Say("mark: could not be kept on disk: " + e.Message);
        }
    }

    private void EndMark()
    {
        var from = _markFrom;
        var marking = _marking!;
        _window.TextInput(false);
        marking.Surface.DrawAgain(_window.MousePixel, null);
        _marking = null;
        // A mark made in a walk goes back through Resume. On other screens the clock restarts, so
        // the time spent typing is not one long turn.
        if (from == Mode.Playing) Resume();
        else { _turnClock.Restart(); Enter(from); }
    }

    /// <summary>At the end of a run by hand, offers a report for the marks no report holds yet.</summary>
    private void OfferPendingMarks()
    {
        var count = PendingMarks.Count(_settingsPath);
        // The offer is made only in a run by hand. Any scripted mark, report or script skips it,
        // and so does NoLauncher.
        if (count == 0 || MarkAt is not null || ReportAt is not null || _scripted
            || LauncherHost.NoLauncher(_ => null, [])) return;
        var text = $"You made {count} glitch mark(s) that are not in a problem report yet. They are kept in {PendingMarks.FolderBeside(_settingsPath)} and go in your next report. "
                   + "Make the report now?";
        Console.WriteLine("report: " + text);
        if (_backend.Ask(_window, "Glitch marks not reported", text)) MakeReport();
    }

    /// <summary>The Esc character a script adds to the typed keys.</summary>
    private const char EscapeKey = '\x1B';

    /// <summary>How many frames of a movie a scripted run shows.</summary>
    private const int ScriptedFrames = 10;

    /// <summary>The wait when a movie turn shows no new frame.</summary>
    private const uint NoFrameDelayMs = 2;

    /// <summary>Whether a turn of the movie's wait asks to leave it: a typed key, a key name or a click.</summary>
    internal static bool LeavesMovie(string typed, string? keyName, bool clicked) =>
        clicked || keyName is not null || typed.Length > 0;
    private void Show(IWalkDrawing drawing, in ScreenFrame frame, string name, (int X, int Y)? cursor = null)
    {
        drawing.Screen(frame, cursor);
        _shownDrawing = drawing; _shownFrame = frame; _shownMovie = null; _shownName = name;
        CheckReturn(frame);
    }

    private void ShowMovie(IWalkDrawing drawing, TextureImage picture, string name)
    {
        drawing.Movie(picture);
        _shownDrawing = drawing; _shownMovie = picture; _shownName = name;
    }

    private MoviePlayer? _movie;
    private QUAVIRA.Host.Common.Audio.StreamedSound? _movieSound;

    private void PlayIntro() =>
        PlayMovie(MoviePlayer.Intro(GameFiles, out var problem), "intro", "movie/intro.bik",
            problem, () => BackToMenu());

    private void PlayEndingIfAsked()
    {
        // Only a positive code plays an ending.
        if (_session?.Game.TakeEndingMovie() is { } code and > 0)
            PlayMovie(MoviePlayer.Ending(GameFiles, code, out var problem), $"ending {code}",
                "movie/book.bik", problem, () => Enter(Mode.Playing));
    }

    /// <summary>A movie plays instead of its screen: the intro, or an ending the walk asks for. A file
    /// that will not read is reported and the moment passed over.</summary>
    private void PlayMovie(MoviePlayer? movie, string name, string file, string problem, Action then)
    {
        _movie = movie; _movieName = name; _afterMovie = then;
        _music.Stop();
        _sound.Silence();
        // A movie that did not open still runs EndMovie, so the music restarts and the next screen
        // follows as after a played movie.
        if (movie is null)
        {
            Console.WriteLine($"{name}: {file} not played ({problem})");
            EndMovie();
            return;
        }
        // A movie without sound channels streams nothing.
        _movieSound = movie.Channels > 0 ? new QUAVIRA.Host.Common.Audio.StreamedSound(movie.SampleRate, movie.Channels) : null;
        _sound.Stream(_movieSound);
        _turnClock.Restart();
        Enter(Mode.Movie);
    }

    private void MovieTurn()
    {
        var movie = _movie!;
        var ms = _turnClock.Next();
        // The & is used, not &&, so both the menu request and the scripted Esc are taken every
        // turn.
        var escape = MenuAsked() & Take(ref _scriptEscape);
        // The | binds tighter than ||. All three take-calls run every turn, and a scripted run
        // leaves after ScriptedFrames frames.
        var left = LeavesMovie(_window.TakeTyped(), _window.TakeKeyName(), _window.TakeClick())
            | escape || (_scripted && movie.Shown >= ScriptedFrames);
        // A scripted run lets the movie advance at most ScriptedFrames frames.
        var advanced = !left && movie.Turn(ms, _scripted ? ScriptedFrames : int.MaxValue);
        _movieSound?.Add(movie.TakeSound());
        if (advanced)
            ShowMovie(_session?.Drawing ?? _menuDrawing, movie.Picture!, "movie: " + _movieName);
        if (left || movie.Ended)
        {
            Console.WriteLine($"{_movieName}: {movie.Shown} of {movie.FrameCount} frames shown" +
                              (movie.Problem != null ? $" ({movie.Problem})" : left ? " (left)" : ""));
            EndMovie();
        }
        else if (!advanced) _backend.Pause(NoFrameDelayMs);
    }

    private void EndMovie()
    {
        // The stream is detached before the movie is disposed. The after-movie step runs last,
        // with the music and clock already restarted.
        _sound.Stream(null);
        _movie?.Dispose();
        _movie = null;
        _movieSound = null;
        _music.Start();
        _turnClock.Restart();
        _afterMovie();
    }

    /// <summary>Where the options book stood when it last closed, so it opens there again.</summary>
    private (int X, int Y) _optionsPlace = (2, 0);

    /// <summary>Opens the options book when the walk or the new-game hub asks for it (only with the
    /// front end).</summary>
    private bool OpenOptionsIfAsked()
    {
        // In New Game, the hub's request counts. Elsewhere, the walk's game's request does.
        bool asked = _mode == Mode.NewGame ? _flow.NewGame?.Hub?.OptionsAsked == true
                   : _session?.Game.OptionsAsked == true;
        // Without the front end the request is left as it is and nothing opens.
        if (!asked || _front is null) return false;
        // the book's values are the running game's, not the walk's stored settings
        _settings = SettingsToWalk.AsPlayed(_settings, _session?.Game);
        _options = new OptionsScreen(_settings, GameFiles, page: _optionsPlace.X, keyScreen: _optionsPlace.Y,
            canReset: _mode == Mode.NewGame);
        _optionsFrom = _mode;
        Console.WriteLine("options: the book opens");
        Enter(Mode.Options);
        return true;
    }

    private void OptionsTurn()
    {
        var ms = _turnClock.Next();
        var options = _options!;
        var drawing = _session?.Drawing ?? _menuDrawing;
        var (x, y, buttons) = PointerTurn(drawing);
        // a grab of the place's keys waits for the next typed key and reports its name
        string? key = !options.WaitsForKey ? null
            : _window.TakeKeyName() is { } name ? KeySettings.Bare(name) : null;
        var frame = options.Turn(x, y, buttons, ms, key);
        Show(drawing, frame, "options book", CursorOf(drawing));
        // the adventures' reset, applied the turn the screen publishes it
        if (options.TakeReset())
        {
            if (_flow.NewGame is { } game) { game.Town.ResetAdventures(); Console.WriteLine("options: the adventures are reset"); }
        }
        if (!options.Closed) { Rest(); return; }
        _optionsPlace = options.Place;
        _options = null;
        // leaving settles in one Apply, naming the changes that wait for the next start
        var before = _settings;
        var after = options.Settings;
        // All the book's changes are written in one Apply when it closes, not while it is open.
        Apply(after, [.. RestartChanges(before, after)]);
        if (_optionsFrom == Mode.NewGame)
        {
            // The hub's request is cleared, or the book would open again on the next New Game
            // turn.
            if (_flow.NewGame?.Hub is { } hub) hub.OptionsAsked = false;
            Enter(Mode.NewGame);
        }
        else
        {
            _recorder.Note("options-closed");
            _session?.Game.OptionsClosed();
            Resume();
        }
    }

    /// <summary>The display changes that take effect only at the next start.</summary>
    private static IEnumerable<string> RestartChanges(GameSettings before, GameSettings after)
    {
        var was = before.Display;
        var now = after.Display;
        return new[]
        {
            ("vertical sync", was.Vsync != now.Vsync),
            ("smoothing", was.Msaa != now.Msaa),
            ("card driver", was.GpuDriver != now.GpuDriver),
            ("renderer", was.Renderer != now.Renderer),
        }.Where(c => c.Item2).Select(c => c.Item1);
    }

    private OptionsScreen? _options;
    private Mode _optionsFrom;

    public FrameTimes? Times { get; init; }

    /// <summary>The host's loop: one turn of the screen in hand a pass, until the run is done.</summary>
    public void Run()
    {
        // The loop stops at MaxTurns, when the run is done, or when PollEvents reports the window
        // gone.
        for (long turn = 0; turn < MaxTurns && _mode != Mode.Done && _window.PollEvents(); turn++)
        {
            _turns = turn;
            Times?.BeginFrame();
            // Script words come first, so the flags they set are taken by the key checks in this
            // same turn.
            ScriptTurn(turn);
            if (_window.TakeReportAsked()) MakeReport();
            InspectKeys();
            PauseKeys();
            ApplyOverlay();
            // The mode is kept as the turn began, so the frame times are filed under the screen
            // that ran.
            var shown = _mode;
            switch (_mode)
            {
                case Mode.Marking: MarkTurn(); break;
                case Mode.Playing: PlayTurn(); break;
                case Mode.Loading: LoadTurn(); break;
                case Mode.NewGame: NewGameTurn(); break;
                case Mode.Logo: LogoTurn(); break;
                case Mode.Movie: MovieTurn(); break;
                case Mode.Front: FrontTurn(); break;
                case Mode.Options: OptionsTurn(); break;
                default: MenuTurn(); break;
            }
            // A walk plays its own sound in its turn. The host plays sound for every other screen.
            if (_mode != Mode.Playing) HostSoundTurn();
            PlaythroughSees();
            // By-turn marks and reports wait for a screen outside a walk and outside marking. Walk
            // frames handle theirs in PlayTurn, and host turns count from 0.
            if (MarkAt is { ByTurn: true } mark && mark.Frame == turn && _mode is not (Mode.Playing or Mode.Marking)
                && Surface() is { } surface)
                ScriptedMark(surface);
            if (ReportAt is { ByTurn: true } report && report.Frame == turn && _mode is not (Mode.Playing or Mode.Marking))
                MakeReport();
            Times?.Mark(FrameTimes.Phase.Draw);
            Times?.EndFrame(0, shown.ToString(), 0, 0, 0);
        }
        // The walk ends before the times are reported and before the marks are offered, so the
        // offer's report holds the whole walk.
        EndWalk();
        ReportTimes();
        OfferPendingMarks();
    }

    private void Rest()
    {
        // A drawing that waits for the screen's refresh is paced already. Only one that does not
        // wait sleeps.
        if (!_menuDrawing.WaitsForRefresh) _backend.Pause(IdleMs);
    }

    private void ReportTimes()
    {
        if (Times is not { Frames.Count: > 0 } times) return;
        Console.WriteLine("screen: frames; first frame ms; later frames median p95 max ms; allocated KB a frame (median); uploaded KB a frame (median); new textures KB after the first frame");
        foreach (var screen in times.Frames.GroupBy(f => f.What))
            Console.WriteLine(FrameTimes.Summary(screen.Key, [.. screen]));
        Console.WriteLine(times.Report());
    }

    /// <summary>With the logo shown long enough: play the intro movie on a first start (and write the
    /// record), else the menu.</summary>
    private void LogoTurn()
    {
        if (MenuAsked()) OpenSettings();
        else
        {
            var ms = _turnClock.Next();
            var frame = _front!.Logo();
            Show(_menuDrawing, frame, "logo", _window.MousePixel);
            // Math.Min keeps the uint from wrapping. With 100 ms left and a 150 ms turn, it
            // reaches 0, not about 4.29 billion.
            _logoMs -= Math.Min(_logoMs, ms);
            if (_logoMs > 0) Rest();
            else if (File.Exists(_introOff)) { _music.Start(); BackToMenu(); }
            else { WriteIntroOff(); PlayIntro(); }
        }
    }

    private void WriteIntroOff()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_introOff)!);
            File.WriteAllBytes(_introOff, []);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Console.WriteLine($"intro: {_introOff} not written ({e.Message})"); }
    }

    /// <summary>The front end's turn: the hub's own typed and pointer turn, and what it asks.</summary>
    private void FrontTurn()
    {
        var front = _front!;
        // Esc does not open the settings during a fade out to New Game.
        if (MenuAsked() && !front.TakesEscape && _menuDrawing.Skin is not { FadingOut: true }) { OpenSettings(); return; }
        var ms = _turnClock.Next();
        // a fade out to New Game plays out before the front end takes input again
        if (_menuDrawing.Skin is { FadingOut: true } fading) { FadeOutTurn(fading); return; }
        var (x, y, buttons) = PointerTurn(_menuDrawing);
        _lastFront = front.Turn(x, y, buttons, ms, TypedTurn());
        _lastScreen = _lastFront;
        Show(_menuDrawing, _lastFront, "front end", CursorOf(_menuDrawing));
        if (front.Choice != FrontChoice.None) Console.WriteLine($"front: {front.Choice}");
        switch (front.Choice)
        {
            // With the skin's effects on, New Game waits for the fade. Without them it begins at
            // once.
            case FrontChoice.Start when _menuDrawing.Skin is { Effects: true } skin: skin.FadeOut(); Rest(); break;
            case FrontChoice.Start: BeginNewGame(true); break;
            case FrontChoice.Intro: PlayIntro(); break;
            case FrontChoice.Quit: Enter(Mode.Done); break;
            default: Rest(); break;
        }
    }

    private void FadeOutTurn(SkinPainter fading)
    {
        Show(_menuDrawing, _lastFront, "front end (fading)", CursorOf(_menuDrawing));
        if (fading.FadingOut) { Rest(); return; }
        // The next screen is set to fade in before New Game begins.
        fading.FadeInNext();
        BeginNewGame(true);
    }

    /// <summary>A menu script: "start:keys" queues menu keys at once, "tN:words" gives host turn N its
    /// words, "N:words" the walk's frame N; words are menu keys or the host's own words.</summary>
    private Dictionary<uint, string[]> ParseMenuScript(string? script)
    {
        var result = new Dictionary<uint, string[]>();
        foreach (var part in (script ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = part.Split(':');
            var frame = split[0];
            var names = (split.ElementAtOrDefault(1) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim().ToLowerInvariant()).ToArray();
            // Every word that is not a host word is checked first, so an unknown key throws before
            // anything from the entry is queued.
            foreach (var k in names.Where(k => !HostToken(k))) Enum.Parse<MenuKey>(k, true);
            // For example "start:down,enter;t12:menu;300:escape". Start keys are queued, and the
            // other entries are kept by host turn or walk frame.
            if (frame == "start") Array.ForEach(names.Select(k => Enum.Parse<MenuKey>(k, true)).ToArray(), _scriptedKeys.Enqueue);
            else if (frame.StartsWith('t')) _scriptedTurns[long.Parse(frame[1..], CultureInfo.InvariantCulture)] = names;
            else result[uint.Parse(frame, CultureInfo.InvariantCulture)] = names;
        }
        return result;
    }

    /// <summary>Draws the window a menu froze again, with a layer over it.</summary>
    private void DrawUnder(Action<ICanvas>? over)
    {
        // A walk draws the frozen picture its own way. Other windows redraw with the pointer off
        // the picture.
        if (_pausedUnder is WalkSession walk) walk.DrawUnder(over);
        else _pausedUnder?.DrawAgain(WalkSession.OffPicture, over);
    }

    private IWalkDrawing MenuDrawing => _pausedUnder?.Drawing ?? _session?.Drawing ?? _menuDrawing;

    /// <summary>The shown screen's hash when the settings open. Null while a movie or a walk is what
    /// the settings opened over.</summary>
    private ulong? ShownHash()
    {
        // Only a frozen screen view that is not showing a movie has a hash to compare.
        return _pausedUnder is ScreenView && _shownMovie is null && _shownDrawing is not null ? ScreenHash(_shownFrame) : null;
    }

    /// <summary>After the settings close, notes whether the screen they return to hashes as it did
    /// when they opened.</summary>
    private void CheckReturn(in ScreenFrame frame)
    {
        if (_hashBefore is not { } before || _mode != Mode.Settings) return;
        _hashBefore = null;
        var now = ScreenHash(frame);
        Console.WriteLine($"settings: the screen after them: hash {now:X16}, {(now == before ? "as before" : "changed")}");
    }

    /// <summary>The turn's typed keys, the playthrough's when one drives the game, with Esc added when
    /// a script asked for it.</summary>
    private TypedKeys TypedTurn()
    {
        var typed = _playthrough is null ? TypedKeys.Of(_window.TakeTyped()) : _playTyped;
        // Esc is added only on the turn a script asked for it, and the request is taken as it is
        // read.
        if (!Take(ref _scriptEscape)) return typed;
        var chars = new List<char>();
        // The typed bytes become chars one for one before Esc joins them.
        chars.AddRange(typed.ToArray().Select(b => (char)b));
        chars.Add(EscapeKey);
        return TypedKeys.Of(new string(chars.ToArray()));
    }

    /// <summary>The pointer and keys a playthrough's own input says this turn.</summary>
    private (short X, short Y, PointerButtons Button) PlaythroughPointer()
    {
        var input = NextPlaythroughInput();
        _playTyped = input.Typed;
        _scriptedAt = (input.MouseX, input.MouseY);
        return (input.MouseX, input.MouseY, input.Pointer);
    }

    private FrameInput NextPlaythroughInput()
    {
        var script = _playthrough!;
        try
        {
            var input = script.Next();
            // The last input is still returned when the script finishes. The run ends after this
            // turn.
            if (script.Done)
            {
                Console.WriteLine("playthrough: the whole game played");
                Enter(Mode.Done);
            }
            return input;
        }
        catch (PlaythroughBreak e)
        {
            Console.WriteLine("playthrough: BROKE: " + e.Message);
            Enter(Mode.Done);
            // A broken playthrough ends the run, and this turn gets the default input.
            return default;
        }
    }

    private void PlaythroughSees()
    {
        if (_playthrough is null) return;
        // In a walk the playthrough sees the walk's screen. Elsewhere it sees the last screen the
        // host drew.
        _playView!.Screen = _session is { } walk && _mode == Mode.Playing ? walk.LastScreen : _lastScreen;
    }

    /// <summary>
    /// The paths are left out of the recorded settings.
    /// </summary>
    private string RecordedSettings() => GameSettingsJson.ToJson(GameSettingsJson.WithoutPaths(_settings));

    private void MakeReport()
    {
        var shot = Surface()?.Screenshot();
        // The report is still made without a picture.
        if (shot is null) Say("report: no picture to attach yet (nothing is drawn)");
        var png = shot is { } picture ? PngWriter.Encode(picture.Item1, picture.Item2, picture.Item3) : null;
        var text = ReportMaker.MakeInGame(_settingsPath, _recorder, png, _run);
        Console.WriteLine("report: " + text);
        // A scripted report shows no dialog, so the run does not wait on a click.
        if (ReportAt is null) _backend.ShowMessage(_window, "Problem report", text);
        // The input pressed while the dialog was open is forgotten. The walk is told it resumed,
        // and the clock restarts so the dialog's time is not a turn.
        _window.ForgetInput();
        _session?.Resumed();
        _turnClock.Restart();
    }

    public void KeepCrashRecording()
    {
        try
        {
            SafeFile.Write(ReportMaker.CrashRecordingPath(_settingsPath), _recorder.Snapshot().ToBytes(), false, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("report: the crash's recording was not kept: " + e.Message);
        }
    }

    /// <summary>Saves the settings file on a first start: read from the given file, or the defaults
    /// when nothing else chose the settings.</summary>
    private static void WriteFirstSettings(SettingsPlace place, Func<string, string?> option, string[] arguments)
    {
        try
        {
            if (place.ReadFrom is { } from)
            {
                SettingsFile.Write(place.Path, SettingsFile.Read(from));
                Console.WriteLine($"settings: read from {from} and saved to {place.Path}");
            }
            else if (!(option("--settings") is not null ||
                       Environment.GetEnvironmentVariable("WW_SETTINGS") is { Length: > 0 }) &&
                     place.Notice is null && !File.Exists(place.Path) && LauncherHost.NoLauncher(option, arguments) &&
                     !LauncherHost.IsScripted(option, arguments))
            {
                SettingsFile.Write(place.Path, new GameSettings());
                Console.WriteLine($"settings: first start, the defaults are saved to {place.Path}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"settings: {place.Path} could not be written ({e.Message})");
        }
    }

    internal static string CrashProblem(Exception e) =>
        $"The game stopped with an error ({e.GetType().Name}: {e.Message}). The log is in the logs folder; the link below makes a problem report.";

    private static void RunKeepingItsRecordingOnACrash(MenuHost host)
    {
        // The recording is kept and the same exception is thrown again. Out of memory is let
        // through without the extra write.
        try { host.Run(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            host.KeepCrashRecording();
            throw;
        }
    }

    /// <summary>
    /// The | is used, not ||, so the scripted flag is taken even when the window asked too.
    /// </summary>
    private bool MenuAsked() => _window.TakeMenuAsked() | Take(ref _scriptMenu);

    /// <summary>
    /// Reads and clears the flag in one step, so a flag counts once.
    /// </summary>
    private static bool Take(ref bool flag) { var was = flag; flag = false; return was; }

    /// <summary>The menu keys and turn commands a script states for this turn: its own turn entry
    /// first, then the current walk frame's.</summary>
    private void ScriptTurn(long turn)
    {
        string[]? words = null;
        // A host turn's entry wins. A walk frame's entry then stays until a later turn, for as
        // long as the frame stands.
        if (_scriptedTurns.Remove(turn, out var at)) words = at;
        else if (_mode == Mode.Playing && _session is { } w && _scriptedMenus.Remove(w.Played, out var frame))
            words = frame.Length != 0 && HostToken(frame[0]) ? frame : ["menu", ..frame];
        foreach (var word in words ?? [])
            switch (word)
            {
                case "settings": _scriptSettings = true; break;
                case "look": _scriptLook = true; break;
                case "menu": _scriptMenu = true; break;
                case "escape": _scriptMenu = true; _scriptEscape = true; break;
                // The words were checked when parsed, so this parse only meets known keys.
                default: _scriptedKeys.Enqueue(Enum.Parse<MenuKey>(word, true)); break;
            }
    }

    /// <summary>The words a script takes that are not menu keys: the host's own grammar, which the
    /// menu keys' parse would otherwise reject on the same line.</summary>
    private static bool HostToken(string token) => token is "settings" or "look" or "menu" or "escape";

    /// <summary>The settings and look keys: they open or close the settings, or switch the look.</summary>
    private void PauseKeys()
    {
        var settingsAsked = _window.TakeSettingsAsked() | Take(ref _scriptSettings);
        var lookAsked = _window.TakeLookAsked() | Take(ref _scriptLook);
        // The keys are ignored while marking, when the run is done, or while a key is being bound,
        // so these keys can be bound too.
        if (!(settingsAsked | lookAsked) || _mode is Mode.Marking or Mode.Done
            || _settingsMenu is { Binding: not null }) return;
        // The pending key name is taken, so the settings or look key is not read as a name by the
        // next screen.
        _window.TakeKeyName();
        // The book's own exit must close it, because its values settle only when it closes.
        if (_mode == Mode.Options) { Say("The options book is open: its exit ball closes it first"); return; }
        if (lookAsked) ToggleLook();
        if (settingsAsked && _mode == Mode.Settings) CloseSettings();
        else if (settingsAsked) OpenSettings();
    }

    /// <summary>Opens the settings over the screen in hand, freezing it underneath.</summary>
    private void OpenSettings()
    {
        // a walk's settings read its running values, so the menu shows what the walk plays with
        _settings = SettingsToWalk.AsPlayed(_settings, _session?.Game);
        _settingsMenu = new SettingsMenu(_settings) { Applied = Apply };
        _settingsPointer = null;
        _settingsFrom = _mode;
        // The menus are drawn fresh each turn and freeze nothing. Other screens freeze their
        // window and note its hash.
        if (_mode is not (Mode.MainMenu or Mode.GameMenu))
        {
            _pausedUnder = Surface();
            _hashBefore = ShownHash();
        }
        var hash = $"settings: open over {_pausedUnder?.ScreenName ?? _mode.ToString()} at turn {_turns}" +
            (_session is { } walk && _settingsFrom == Mode.Playing ? $", frame {walk.Played}" : "") +
            (_hashBefore is { } h ? $" (screen hash {h:X16})" : "");
        Console.WriteLine(hash);
        Enter(Mode.Settings);
    }
    private void CloseSettings()
    {
        _settingsMenu = null;
        var from = _settingsFrom;
        Console.WriteLine("settings: closed, back to " + (_pausedUnder?.ScreenName ?? from.ToString()));
        // Going back to a menu needs no redraw of a frozen window.
        if (from is Mode.MainMenu or Mode.GameMenu) { Enter(from); return; }
        // The frozen window is drawn once without the layer, so the settings no longer show on it.
        DrawUnder(null);
        _pausedUnder = null;
        if (from == Mode.Playing) Resume();
        else { _turnClock.Restart(); Enter(from); }
    }

    private void ToggleLook()
    {
        // Ctrl-F9 switches the interface look at once, saved like a change in the settings screen;
        // a walk's running values are the ones it switches from
        var looked = SettingsToWalk.AsPlayed(_settings, _session?.Game).LookToggled();
        ApplyLook(looked);
        _settingsMenu?.LookChanged(looked);
        Say("Interface look: " + looked.LookName() + " (Ctrl-F9 switches it)");
    }

    private void ApplyLook(GameSettings settings)
    {
        _settings = settings;
        _flow.Settings = Played(settings);
        SettingsFile.Write(_settingsPath, settings);
        foreach (var drawing in new[] { _menuDrawing, _session?.Drawing })
            InterfaceSkin.Apply(drawing?.Skin, settings);
        // Only a walk's recording hears of the change.
        if (_session is not null) _recorder.SettingsChanged(RecordedSettings());
    }
    private void ShowMenu(in ScreenFrame frame, string name)
    {
        // Without a frozen window, the menu draws as a screen of its own.
        if (_pausedUnder is null)
        {
            Show(_session?.Drawing ?? _menuDrawing, frame, name, _window.MousePixel);
            return;
        }
        // the menu over the window the turn came from: that window's picture, then the menu's
        // frame painted over it, through the skin when there is one
        (int X, int Y) cursor = _window.MousePixel;
        var skin = _pausedUnder.Drawing.Skin;
        // A lambda cannot capture an in parameter, so the frame is copied into a local.
        var shown = frame;
        _menuLayer = skin is null
            ? canvas => ScreenPainter.Paint(shown, canvas)
            : canvas => skin.MenuOver(shown, canvas, cursor);
        DrawUnder(_menuLayer);
    }
}
