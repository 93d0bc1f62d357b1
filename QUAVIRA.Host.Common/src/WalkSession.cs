using QUAVIRA.Game;
using QUAVIRA.HostApi;
using QUAVIRA.Recording.Marks;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;
using QUAVIRA.Recording;
using QUAVIRA.Host.Common.Gpu;

namespace QUAVIRA.Host.Common;

/// <summary>The window's mutable state and the gameplay step that drives it one frame at a time — whatever the show looks like and whatever the input comes from.</summary>
internal sealed class WalkSession : IDisposable, IMarkSurface
{
    /// <summary>
    /// Typed text holds esc as this character; it is stripped whenever neither the screen nor a
    /// talk takes esc.
    /// </summary>
    private const byte Escape = 27;

    /// <summary>The walking keys — cleared while the camera takes them.</summary>
    private const WalkButtons CameraKeys = (WalkButtons)0x1FF;

    private readonly IHostWindow _window;
    private readonly WalkGame _game;
    private readonly WalkWindowOptions _options;
    private readonly DebugCamera _camera;
    private readonly GameRunner _runner;
    private readonly FrameClock _clock;
    private ulong _combined;
    private uint _played;
    private SceneVec3? _lastEye;
    private int _pick;
    private PickSource _pickSource;
    private ViewPoint? _party;
    private CameraMode _startMode;
    private ScreenModels? _models;
    private readonly IGameSound? _sound;
    private IReadOnlyList<string>? _drawnModels;
    private IReadOnlyList<string>? _drawnBsps;
    private bool _screenTakesEscape;
    private bool _savePictured;
    private int? _spoke;
    private long _textureBytes;
    private (WalkOverlay, ViewPoint, string) _lastWorld;

    /// <summary>Where a classic game's files live; absent where there is no install.</summary>
    public IGameFiles? Files { get; init; }

    /// <summary>A recorder to write the run into; null to run as the window always has.</summary>
    public QUAVIRA.Recording.SessionRecorder? Recorder { get; init; }

    public WalkSession(IHostWindow window, IWalkDrawing drawing, WalkGame game, WalkWindowOptions options, IGameSound? sound = null)
    {
        _window = window;
        _sound = sound;
        Drawing = drawing;
        _game = game;
        _drawnModels = game.ModelNames;
        _drawnBsps = game.BspNames;
        _options = options;
        _runner = new GameRunner(new GameMain(game.Main));
        _clock = new FrameClock(
            FrameClock.RefreshMs(window.RefreshRate, drawing.WaitsForRefresh), 1, 100);
        InScreen = game.Town != null;
        // Debug start views only apply to drawings that draw them; any other drawing always opens
        // in the party view.
        _startMode = drawing.DrawsDebugViews ? options.StartView : CameraMode.Party;
        // The camera starts at the party's view; the start view above is selected on the first
        // world frame (StartCamera).
        _camera = new DebugCamera();
        Console.WriteLine($"drawing with the {drawing.Name}"
            + (options.Times == null ? "" : $"; the display refreshes at {window.RefreshRate:F0} Hz"));
    }

    /// <summary>The game the window is playing — kept for whatever measurement wants its typed state.</summary>
    public WalkGame Game => _game;

    /// <summary>How the world and the overlays get drawn right now — rebuilt where it can adopt the level.</summary>
    public IWalkDrawing Drawing { get; private set; }

    /// <summary>Whole-level drawings adopt the level that loads mid-run; element drawings read the game each frame instead.</summary>
    public Func<IReadOnlyList<string>, IReadOnlyList<string>, IWalkDrawing>? Redraw { get; init; }

    /// <summary>
    /// A new list means a new level. An unchanged list means nothing to do. Without Redraw the
    /// drawing reads the game each frame, so it is never rebuilt. The old drawing is disposed
    /// before its replacement is made.
    /// </summary>
    public void FollowTheLevel()
    {
        if (Redraw == null || (ReferenceEquals(_game.ModelNames, _drawnModels)
            && ReferenceEquals(_game.BspNames, _drawnBsps)))
            return;
        _drawnModels = _game.ModelNames;
        _drawnBsps = _game.BspNames;
        Drawing.Dispose();
        Drawing = Redraw(_drawnModels, _drawnBsps);
    }

    public uint Played => _played;
    public bool InScreen { get; private set; }
    public bool Talking { get; private set; }

    /// <summary>Whether the esc the runner reported was the screen's to act on.</summary>
    public bool TakesEscape => InScreen ? _screenTakesEscape : Talking;

    /// <summary>The screen the last frame was in.</summary>
    public ScreenFrame LastScreen { get; private set; }
    public bool TacticalPick { get; set; } = true;
    public bool DebugViews { get; set; } = true;

    /// <summary>Advance game and present one frame; false once the frame budget is spent or the game ends.</summary>
    public bool Step()
    {
        // Checked before any input is taken, so a spent budget leaves the window's queues
        // untouched.
        if (_played >= _options.MaxFrames)
            return false;

        var times = _options.Times;
        var window = _window;
        times?.BeginFrame();

        // _party is set only after a world frame is drawn, so camera keys do nothing before the
        // first one. With DebugViews off, only the party view can be picked.
        if (window.TakeCameraKey() is { } pressed && _party is { } party && Drawing.DrawsDebugViews)
            if (DebugViews || pressed == CameraMode.Party)
                _camera.Select(pressed, party);

        // Scripted runs ignore held keys, but the clicks and pressed keys below are still taken,
        // so they do not pile up.
        var input = _options.Scripted
            ? WalkButtons.None
            : window.HeldWalkButtons()
              | Pressed(_options.PressEvery, _played);
        // While the camera steers, the walking keys move it and must not also move the party.
        if (_camera.TakesWalkKeys)
            input &= ~CameraKeys;

        if (window.TakeClick() && !_options.Scripted)
            input |= WalkButtons.Use;

        var pressedKeys = window.TakePressedKeys();
        if (!_options.Scripted)
            input |= pressedKeys;

        // Nanoseconds become Stopwatch ticks. At 10,000,000 ticks a second, 5,000,000 ns is 50,000
        // ticks. Without a real key, a zero delay marks the frame where Pressed starts holding Up:
        // with period 10 that is frame 5.
        if (window.TakeKeyDownNsAgo() is { } keyDown)
            times?.KeyDown((long)((double)keyDown * System.Diagnostics.Stopwatch.Frequency / 1_000_000_000.0));
        else if (_options.PressEvery > 0 && _played % _options.PressEvery == _options.PressEvery / 2)
            times?.KeyDown(0);
        times?.Mark(FrameTimes.Phase.Input);

        var elapsed = _clock.Next();
        var typed = window.TakeTyped();
        // TakesEscape still reflects the previous frame, because InScreen, Talking and
        // _screenTakesEscape are updated only after Advance.
        if (!TakesEscape)
            typed = typed.Replace(((char)Escape).ToString(), "", StringComparison.Ordinal);
        var (mx, my) = Drawing.ToScreen(window.MousePixel.Item1, window.MousePixel.Item2, window.Pixels);
        var (mouseDx, mouseDy) = window.TakeMouseMotion();
        // Wheel buttons are taken only on screens. In the world the wheel is left for the camera's
        // TakeWheel below.
        var frame = _options.Scripted ? Scripted(elapsed) : new FrameInput(
            _played, elapsed, (ushort)input, (short)mx, (short)my, _pick)
        {
            Pointer = window.TakePointer() | (InScreen ? window.TakeWheelButtons() : PointerButtons.None),
            PickSource = _pickSource,
            Typed = TypedKeys.Of(typed),
            MouseMoveX = mouseDx, MouseMoveY = mouseDy,
            HotKey = window.TakeHotKey(),
            SafeModeOverride = window.SafeModeOverrideHeld(),
            Commands = window.TakeCommands(_camera.TakesWalkKeys),
            WideColumns = (short)(Drawing.Skin?.WideRoom ?? 0),
        };
        var output = Advance(frame);
        _sound?.Play(output.Sounds, output.Music);
        InScreen = output.Screen.Kind != ScreenKind.None;
        LastScreen = output.Screen;
        Talking = _game.Talking;
        _screenTakesEscape = _game.ScreenTakesEscape;
        // Counted before the end check, so the frame that ends the game is included in Played.
        _played++;
        times?.Mark(FrameTimes.Phase.Simulate);
        if (output.Ended)
            return false;

        Drawing.Over = InspectLayer();
        if (InScreen)
        {
            Drawing.Members = output.Party.Given ? TownPanels.Of(output.Party) : QUAVIRA.Runner.Screens.ScreenValues.Panels(_game);
            Drawing.Values = ScreenValues(elapsed);
            SavePicture(output);
            Drawing.Scene = output.Scene;
            Drawing.Screen(output.Screen, window.MousePixel);
            // Screens have no world pick.
            _pick = -1;
        }
        else if (_options.DrawEvery > 0 && _played % _options.DrawEvery == 0)
        {
            _party = ViewPoint.Of(output.Scene.Camera);
            Drawing.Scene = output.Scene;
            // Must follow the _party assignment, because the start view is chosen relative to it.
            StartCamera();
            var cameraView = _camera.View(_party!.Value, window.HeldCameraKeys(), elapsed / 1000f, window.TakeWheel());
            // Geometry picking needs all three: a tactical camera, a drawing with debug views, and
            // TacticalPick.
            _pickSource = _camera.IsTactical && Drawing.DrawsDebugViews && TacticalPick
                ? PickSource.Tactical : PickSource.Classic;
            var overlay = Files == null ? _game.LastOverlay
                : (_models ??= new ScreenModels(Files)).WithBody(_game.LastOverlay, _game);
            // Kept so DrawAgain can repeat this world frame exactly.
            _lastWorld = (overlay, cameraView, _camera.Label);
            _pick = Drawing.World(output.Scene, overlay, cameraView, _camera.Label, window.MousePixel,
                pickInView: _pickSource == PickSource.Tactical);
        }
        Measured(frame.ElapsedMilliseconds, output);
        CollectAfterLoad(output.Scene.Spoke);
        return true;
    }

    /// <summary>
    /// The recorder gets the input before the run and the hash after it. Frame hashes fold in
    /// order, so an identical run reports the same combined hash.
    /// </summary>
    private FrameOutput Advance(in FrameInput input)
    {
        Recorder?.Input(input);
        var output = _runner.Advance(input);
        var hash = FrameHasher.Hash(output);
        _combined = FrameHasher.Combine(_combined, hash);
        Recorder?.Output(hash);
        return output;
    }

    /// <summary>The numbers a screen draws with — the game's own, and the models it shows them on.</summary>
    private PanelValues ScreenValues(uint elapsed)
    {
        var values = QUAVIRA.Runner.Screens.ScreenValues.Of(_game);
        if (_game.AtHome && _game.Home is { } home)
            return values with { Models = (_models ??= new ScreenModels(home.Files)).Of(home, elapsed) };
        return WalkModels() is { } walk ? values with { Models = walk } : values;
    }

    /// <summary>The models the walking level's own screen shows the body on.</summary>
    private IReadOnlyDictionary<string, ScreenModel>? WalkModels()
    {
        if (Files == null)
            return null;
        _models ??= new ScreenModels(Files);
        return _models.Walk(_game);
    }

    /// <summary>The script owns the input; the window's clock is used only where the options ask for it.</summary>
    private FrameInput Scripted(uint elapsed)
        => _options.LiveClock ? _options.Script(_played) with { ElapsedMilliseconds = elapsed } : _options.Script(_played);

    /// <summary>Record how far the eye moved and the phases' cost.</summary>
    private void Measured(uint gameMs, in FrameOutput output)
    {
        var eye = output.Scene.Camera.Position;
        // The first frame counts as no movement. From (0,0,0) to (3,4,0) the eye moved 5.
        var moved = _lastEye is { } last
            ? MathF.Sqrt((eye.X - last.X) * (eye.X - last.X) + (eye.Y - last.Y) * (eye.Y - last.Y)
                         + (eye.Z - last.Z) * (eye.Z - last.Z))
            : 0;
        _lastEye = eye;
        // The eye is tracked even when frames are not timed, so timing can start without a false
        // jump.
        if (_options.Times is not { } times)
            return;
        times.Mark(FrameTimes.Phase.Draw);
        // Present and GPU time leave the Draw phase for their own phases. Memory is reported as
        // the growth since the previous frame.
        var (world, present, gpu, memory) = Drawing.Costs;
        times.Move(FrameTimes.Phase.Draw, FrameTimes.Phase.Present, present);
        times.Move(FrameTimes.Phase.Draw, FrameTimes.Phase.Gpu, gpu);
        times.Presented(moved > 0);
        times.EndFrame(gameMs, InScreen ? output.Screen.Kind.ToString() : "World", world, memory - _textureBytes, moved);
        _textureBytes = memory;
    }

    private void SavePicture(in FrameOutput output)
    {
        // Leaving the save screens clears the flag, so the next visit to quick load takes a fresh
        // picture, once.
        if (output.Screen.Kind is not ScreenKind.SaveLoad)
        {
            _savePictured = false;
            return;
        }
        if (_savePictured || output.Screen.Kind != ScreenKind.SaveLoad
            || RecordingPlayerFolder.Real(_game.SaveFolder) is not DirectorySaveFolder folder)
            return;
        _savePictured = true;
        // A scene with no objects leaves the save without a picture.
        folder.ViewPicture = output.Scene.ObjectCount > 0
            ? Drawing.ViewPicture(output.Scene, 136, 111) : null;
    }

    /// <summary>Collect once a new level has loaded.</summary>
    private void CollectAfterLoad(int spoke)
    {
        // _spoke starts null, so the first frame also collects.
        if (_spoke == spoke)
            return;
        _spoke = spoke;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    private void StartCamera()
    {
        // The start view is applied once, then dropped, so later frames keep whatever view the
        // user picks.
        if (_startMode != CameraMode.Party)
        {
            _camera.Select(_startMode, _party!.Value);
            _startMode = CameraMode.Party;
        }
    }

    /// <summary>The image on screen encoded as PNG; null if there is none to show.</summary>
    public byte[]? ScreenshotPng()
        => Screenshot() is var (w, h, rgba) ? PngWriter.Encode(w, h, rgba) : null;

    /// <summary>The image on screen as pixels; null if there is none to show.</summary>
    public (int Width, int Height, byte[] Rgba)? Screenshot()
    {
        // Falls back from the presented image, to the scene drawn at 640x480, to Picture. A
        // 320x200 Picture needs at least 256,000 bytes.
        if (Drawing.Presented() is { } presented)
            return presented;

        var scene = Drawing.Scene;
        if (scene.ObjectCount > 0)
        {
            var drawn = Drawing.ViewPicture(scene, 640, 480);
            if (drawn != null)
                return (640, 480, drawn);
        }
        var (width, height, argb) = Drawing.Picture;
        return width > 0 && argb.Length >= width * height * 4 ? (width, height, argb) : null;
    }

    /// <summary>
    /// Restarting the clock keeps the paused time out of the next frame's elapsed time.
    /// </summary>
    public void Resumed() => _clock.Restart();

    public void Report()
    {
        Console.WriteLine($"sdl host: {_played} frames, combined hash {_combined:X16}");
        if (_options.Times is not { } times)
            return;
        Console.WriteLine(times.Report());
        if (_options.ProfileCsv is { } csv)
            times.WriteCsv(csv);
        Console.WriteLine(Drawing.Counts);
        Console.WriteLine($"memory: working set {Environment.WorkingSet / 1048576.0:F0} MB,"
            + $" managed heap {GC.GetTotalMemory(false) / 1048576.0:F0} MB");
    }

    /// <summary>Holds the first walk key for the second half of every period; none when the period is zero.</summary>
    private static WalkButtons Pressed(uint period, uint frame)
        => period > 0 && frame % period >= period / 2 ? WalkButtons.Forward : WalkButtons.None;

    public void Dispose()
    {
        _runner.Dispose();
        Drawing.Dispose();
    }

    /// <summary>Whether clicks name what they land on, for <see cref="InspectOver"/> to draw.</summary>
    public bool Inspecting { get; set; }

    /// <summary>Where a window pixel lands on the drawing.</summary>
    public (int X, int Y) ScreenPoint((int X, int Y) windowPixel)
        => Drawing.ToScreen(windowPixel.X, windowPixel.Y, _window.Pixels);

    /// <summary>Everything one point on the screen answers for.</summary>
    public PointFacts FactsAt((int X, int Y) screenPoint, int pick)
        => InterfaceFacts.At(Drawing, screenPoint)
           ?? (InScreen ? PointFacts.Nothing with { Kind = "2D screen (no element here)" }
               : InspectFacts.Of(_game, Drawing.Scene, pick));

    public string CameraLine() => InspectFacts.Camera(_game, Drawing.Scene);

    private Action<ICanvas>? InspectLayer()
        => Inspecting ? InspectOver(_window.MousePixel) : null;

    /// <summary>Draws what the element at <paramref name="windowPixel"/> answers for.</summary>
    public Action<ICanvas> InspectOver((int X, int Y) windowPixel)
    {
        // Set before the facts are looked up, so the skin's elements are kept for them.
        if (Drawing.Skin is { } skin)
            skin.KeepsElements = true;
        var point = ScreenPoint(windowPixel);
        // The point is fixed now, but the pick is read when the canvas draws.
        return canvas => { InterfaceFacts.Box(canvas, Drawing.Skin, FactsAt(point, _pick).Lines(), point); };
    }

    public void ToggleInspecting() => Inspecting = !Inspecting;

    /// <summary>Draws the same frame once more, under a different cursor or over passed-in lines.</summary>
    public int DrawAgain((int X, int Y) cursor, Action<ICanvas>? over)
    {
        if (Drawing.Skin is { } skin)
            skin.KeepsElements = true;
        Drawing.Over = over;
        if (InScreen)
        {
            Drawing.Screen(LastScreen, cursor);
            return -1;
        }
        // A replayed world frame replaces the live pick.
        return _pick = Drawing.World(Drawing.Scene, _lastWorld.Item1, _lastWorld.Item2, _lastWorld.Item3, cursor,
            pickInView: _pickSource == PickSource.Tactical);
    }

    /// <summary>Draws one more time — under the lines <paramref name="over"/> paints — but keeps the pick the live frame found.</summary>
    public void DrawUnder(Action<ICanvas> over)
    {
        // Drawn off the picture, so the replay finds no pick; the live pick is put back
        // afterwards.
        var pick = _pick;
        DrawAgain(OffPicture, over);
        _pick = pick;
    }

    /// <summary>Past any drawing, so naming the cursor's own spot can never mean anything one is showing.</summary>
    public static (int X, int Y) OffPicture => (-100_000, -100_000);

    public int LastPick => _pick;
    public string ScreenName => InScreen ? LastScreen.Kind.ToString() : "world";
    public string RendererName => Drawing.Name;
}
