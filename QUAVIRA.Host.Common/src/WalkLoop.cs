/*
 * Runs a walk from a save file under command-line options. It loads the save and the game folder,
 * adjusts the start (steer, place, effects, spell, town, bow), and then picks one mode: list
 * buildings, check picks, draw UI pictures, write PNG frames, time a bench, or play in a window.
 * The nested Script supplies each frame's input, either replaying a recording's first walk or
 * building scripted presses. Pictures and Bench call game.Frame for every frame from 0 upward and
 * pass each world or 2D screen to an IWalkDrawing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.Host.Common.Ui;
using QUAVIRA.Game;
using QUAVIRA.HostApi;
using QUAVIRA.Recording;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;
using System.Linq;

namespace QUAVIRA.Host.Common;

internal static class WalkLoop {
	/// <summary>
	/// The order matters: the game state is set up before any settings are read, so
	/// --list-buildings returns without touching settings or drawing. The later modes are tried in
	/// a fixed order, and the first one that applies returns.
	/// </summary>
	public static void Run(
		IHostBackend backend, Func<string, string?> option, string[] arguments,
		int width, int height) {
		// Both --save and --game are required; a missing one throws ArgumentException before any
		// file is read.
		string save = option("--save") ?? throw new ArgumentException("--save FILE is required");
		var files = new DirectoryGameFiles(option("--game")
			?? throw new ArgumentException("--game DIR is required"));
		WalkStart start = LevelLoader.LoadSave(File.ReadAllBytes(save), files);
		// --steer applies only when it parses as an int; otherwise the loaded start is kept.
		start = int.TryParse(option("--steer"), out int from) ? LevelLoader.Steered(start, from) : start;
		string? place = option("--place");
		// --place takes X,Y,Z through Spot; the callback hands the tile flags to SayWalls, which
		// may warn that the spot is walled in.
		var game = new WalkGame(
			place is null ? start : LevelLoader.Placed(start, Spot(place), files,
				walls => SayWalls(Spot(place), walls)))
			{ EffectsAt = WalkScript.ParseEffects(option("--effect")) };
		game.SaveFolder = option("--saves") is {} saveDir ? new DirectorySaveFolder(saveDir) : null;
		// Each of --spell, --town and --arm-bow applies only when it parses as an int.
		if (int.TryParse(option("--spell"), out int spell)) {
			game.ReadySpell(spell);
		}
		// A failed town visit is only reported; the walk goes on in the world.
		if (int.TryParse(option("--town"), out int townId) && !game.VisitTown(townId)) {
			Console.WriteLine("--town: the game folder has no town files; the walk starts in the world");
		}
		if (int.TryParse(option("--arm-bow"), out int bow)) {
			game.ArmWithBow(bow);
		}
		// Prints one line per placement, then returns before settings or drawing are set up.
		if (arguments.Contains("--list-buildings")) {
			foreach (SceneBspPlacement p in game.Scene.Placements) {
				Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
					$"{p.BspId,3} {game.BspNames[p.BspId],-12} origin {p.Origin.X},{p.Origin.Y},{p.Origin.Z} box x {p.MinX}..{p.MaxX} z {p.MinZ}..{p.MaxZ}"));
			}
			return;
		}
		// Settings come from the --settings file or the defaults, and command-line flags are laid
		// over them.
		GameSettings settings = SettingsFile.WithFlags(
			option("--settings") is {} path ? SettingsFile.Read(path) : new GameSettings(), option, arguments);
		// Any renderer value other than "cpu" counts as GPU.
		bool gpu = settings.Display.Renderer != "cpu";
		// With --size or --settings the size comes from the settings; with neither, a GPU renderer
		// uses 1280x720 and the CPU renderer keeps the caller's width and height.
		if (option("--size") is not null || option("--settings") is not null) {
			width = settings.Display.Width;
			height = settings.Display.Height;
		} else if (gpu) {
			(width, height) = (1280, 720);
		}
		// The chosen size is written back into the display settings so later consumers see the
		// same size.
		settings = WithGameplay(game, option, arguments, settings
			with { Display = settings.Display with { Width = width, Height = height } });
		var script = new Script(option, arguments);
		var assets = new SceneAssets(files);
		// Each "--png" is followed by a frame and a path, e.g. "--png 10 a.png --png 20 b.png"
		// gives [(10,"a.png"),(20,"b.png")]; a non-numeric frame makes uint.Parse throw.
		var pngs = arguments.Select((a, i) => (a, i))
			.Where(t => t.Item1 == "--png")
			.Select(t => (uint.Parse(arguments[t.i + 1]), arguments[t.i + 2]))
			.ToArray();
		// The pick checks return before any picture or window is made.
		if (uint.TryParse(option("--pick-compare"), out uint pickFrames)) {
			backend.ComparePicks(game, assets, script.For, pickFrames);
			return;
		}
		if (option("--tactical-pick") is {} pickOut) {
			backend.CheckTacticalPicks(game, assets, MenuHost.CameraOf(pickOut));
			return;
		}
		bool bench = arguments.Contains("--bench");
		// --ui-pictures takes precedence, then --png or --bench, and otherwise the walk opens in a
		// window.
		if (option("--ui-pictures") is {} uiPictures) {
			using IWalkDrawing drawing = InterfaceSkin.Attach(
				backend.PictureDrawing(settings.Display, option, game, assets, width, height),
				files, option("--skin"), settings.Display);
			var saves = option("--saves") is {} folder ? new DirectorySaveFolder(folder) : null;
			UiPictures.Draw(File.ReadAllBytes(save), files, saves, drawing, uiPictures, (width, height));
		} else if (pngs.Length > 0 | bench) {
			using IWalkDrawing drawing = InterfaceSkin.Attach(
				backend.PictureDrawing(settings.Display, option, game, assets, width, height),
				files, option("--skin"), settings.Display);
			Console.WriteLine($"drawing with the {drawing.Name}");
			var camera = new DebugCamera();
			if (bench) {
				// The bench runs 300 frames unless --frames says otherwise.
				Bench(game, drawing, script, uint.Parse(option("--frames") ?? "300"));
			} else {
				Pictures(game, drawing, pngs, script, MenuHost.CameraOf(option("--camera")),
					new ScreenModels(files));
			}
		} else {
			PlayInWindow(backend, option, arguments, game, files, settings, (width, height), script);
		}
	}

	/// <summary>
	/// Splits on commas and parses with the invariant culture, e.g. "1.5,0,-3" gives [1.5, 0, -3];
	/// bad text throws.
	/// </summary>
	private static float[] Spot(string place) => [.. place.Split(',').Select(t => float.Parse(t, CultureInfo.InvariantCulture))];

	/// <summary>
	/// Warns only when any of the low four flag bits is set, e.g. 0x12 warns and 0x30 does not.
	/// Only at[0] and at[2] are printed.
	/// </summary>
	private static void SayWalls(float[] at, int walls) {
		if ((walls & 0x0F) != 0) {
			Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
				$"--place: {at[0]},{at[2]} is inside walls (tile flags 0x{walls:X2}): the view from there sees through the walls and the canopy; choose an open spot"));
		}
	}

	/// <summary>
	/// Applies the settings to the walk only when both --settings and --png are given; the settings
	/// are returned unchanged either way.
	/// </summary>
	private static GameSettings WithGameplay(
		WalkGame game, Func<string, string?> option, string[] arguments,
		GameSettings settings) {
		// --settings in a scripted picture run applies the settings to the walk.
		if (option("--settings") is not null && arguments.Contains("--png")) {
			SettingsToWalk.ApplyTo(settings.ForScriptedRun(), game);
		}
		return settings;
	}

	/// <summary>
	/// The walk in a window, with the settings, the menu and its screens.
	/// </summary>
	private static void PlayInWindow(
		IHostBackend backend, Func<string, string?> option, string[] arguments,
		WalkGame game, DirectoryGameFiles files, GameSettings settings,
		(int Width, int Height) size, Script script) {
		// Without --frames the limit is uint.MaxValue; drawing defaults to every frame, presses to
		// 0, and frame timing is gathered only under --profile.
		var options = new WalkWindowOptions(
			uint.Parse(option("--frames") ?? uint.MaxValue.ToString()),
			arguments.Contains("--script"), script.For,
			DrawEvery: uint.TryParse(option("--draw-every"), out uint every) ? every : 1,
			Times: arguments.Contains("--profile") ? new FrameTimes() : null,
			PressEvery: uint.TryParse(option("--press-every"), out uint press) ? press : 0,
			StartView: MenuHost.CameraOf(settings.Camera.StartView),
			LiveClock: arguments.Contains("--live-clock"), ProfileCsv: option("--profile-csv"));
		var menuHost = new MenuHost(
			backend, settings, SettingsFile.PathOf(option), size,
			true, SettingsFile.ReadLayout(option("--menu-layout")), option("--menu-keys"),
			option("--skin"));
		// Play receives the game and its drawing before Run; the using block disposes the menu
		// host once Run returns.
		using (menuHost) {
			menuHost.Play(game, menuHost.Drawing(files, game.ModelNames, game.BspNames,
				int.TryParse(option("--clock"), out int clock) ? clock : null), options);
			menuHost.Run();
		}
	}

	/// <summary>Render the PNG frames and print the combined hash of the frames run.</summary>
	private static void Pictures(
		WalkGame game, IWalkDrawing drawing, (uint Frame, string Path)[] pngs,
		Script script, CameraMode mode, ScreenModels models) {
		// Every frame from 0 up to the highest requested frame is simulated, so asking only for
		// frame 100 still runs 101 frames. This is reached only when at least one --png was given,
		// so Max has input.
		uint last = pngs.Max(p => p.Frame);
		// With --pointer X,Y the pointer stands at that spot in every town frame.
		var point = Environment.GetCommandLineArgs().SkipWhile(a => a != "--pointer").Skip(1).FirstOrDefault()
			?.Split(',') is [{} px, {} py]
			? ((short X, short Y)?)(short.Parse(px, CultureInfo.InvariantCulture), short.Parse(py, CultureInfo.InvariantCulture))
			: null;
		var debugCamera = new DebugCamera();
		// The hash starts from a fixed seed, so the same inputs always print the same combined
		// value.
		ulong combined = 14695981039346656037UL;
		for (uint frame = 0; frame <= last; frame++) {
			// The pointer override applies only while the game is in a town.
			FrameOutput output = game.Frame(
				game.Town is not null && point is {} at
					? script.For(frame) with { MouseX = at.X, MouseY = at.Y }
					: script.For(frame));
			// Every simulated frame goes into the hash, not only the saved ones.
			combined = FrameHasher.Combine(combined, FrameHasher.Hash(ref output));
			// A frame listed twice is drawn and saved once per listing.
			foreach ((uint number, string path) in pngs.Where(p => p.Frame == frame)) {
				// A 2D screen is saved as is; continue skips the sweeps and the world log line.
				if (output.Screen.Kind != ScreenKind.None) {
					drawing.Screen(output.Screen);
					Save(drawing, path);
					Console.WriteLine($"frame {frame} (a 2D screen) -> {path}");
					continue;
				}
				var view = ViewPoint.Of(output.Scene.Camera);
				// The camera is reselected only when the mode changes, so its state carries across
				// frames.
				if (debugCamera.Mode != mode) {
					debugCamera.Select(mode, view);
				}
				// --sweep FROM,COUNT,STEP renders the frame at COUNT heading offsets STEP apart
				// starting at FROM, writing PATH with a -NN number; --tilt FROM,COUNT,STEP,TURN
				// tilts the view the same way, turned by TURN.
				foreach ((float turn, string to) in Sweep(path, "--sweep", unswept: true)) {
					drawing.World(output.Scene,
						models.WithBody(game.LastOverlay, game),
						debugCamera.View(view, default(CameraKeys), 0f, 0f).Turned(turn), debugCamera.Label);
					Save(drawing, to);
				}
				// The starting turn is the fourth field of --tilt, and 0 when that field is absent
				// or unparsable.
				float initialTurn = Environment.GetCommandLineArgs().SkipWhile(a => a != "--tilt").Skip(1).FirstOrDefault()?.Split(',').ElementAtOrDefault(3) is {} t
					&& float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float turned) ? turned : 0;
				// Without --tilt this yields nothing and no tilt pictures are drawn.
				foreach ((float tilt, string to) in Sweep(path, "--tilt", unswept: false)) {
					drawing.World(output.Scene,
						models.WithBody(game.LastOverlay, game),
						debugCamera.View(view, default(CameraKeys), 0f, 0f).Turned(initialTurn).Tilted(tilt), debugCamera.Label);
					Save(drawing, to);
				}
				SceneCamera camera = output.Scene.Camera;
				// With no objects, the log reports the default object's Visible value.
				SceneObject first = output.Scene.ObjectSpan.Length > 0 ? output.Scene.ObjectSpan[0] : default;
				Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
					$"frame {frame} -> {path} (eye {camera.Position.X:F0},{camera.Position.Y:F0},{camera.Position.Z:F0}; forward {view.Forward.X:F3},{view.Forward.Y:F3},{view.Forward.Z:F3}; first object visible {first.Visible}; {output.Scene.ObjectCount} objects, {output.Scene.FarObjectCount} far)"));
			}
		}
		Console.WriteLine($"sdl host: {last + 1} frames, combined hash {combined:X16}");
	}

	/// <summary>The offsets that --sweep FROM,COUNT,STEP or --tilt FROM,COUNT,STEP ask for, each with the PNG path it is written to.</summary>
	private static IEnumerable<(float Turn, string Path)> Sweep(string path, string option, bool unswept) {
		// The value is the argument after the option. With fewer than three fields, the plain path
		// (for --sweep) or nothing (for --tilt) is returned.
		string[]? range = Environment.GetCommandLineArgs().SkipWhile(a => a != option).Skip(1).FirstOrDefault()?.Split(',');
		if (range is not [{ } from, { } count, { } step, ..]) {
			return unswept ? [(0f, path)] : [];
		}
		var invariant = CultureInfo.InvariantCulture;
		// For example, "out/a.png" gives the stem "out/a" for --sweep and "out/a-tilt" for --tilt.
		string stem = Path.Combine(Path.GetDirectoryName(path) ?? "",
			Path.GetFileNameWithoutExtension(path) + (option == "--sweep" ? "" : "-tilt"));
		int total = int.Parse(count, invariant);
		// The number is padded to at least two digits: a count of 5 gives a-00..a-04, and 150
		// gives 000..149. FROM and STEP are parsed only as the sequence is enumerated, e.g.
		// "0,3,0.5" yields turns 0, 0.5 and 1.
		string digits = new('0', Math.Max(2, (total - 1).ToString(invariant).Length));
		return Enumerable.Range(0, total).Select(n => (
			float.Parse(from, invariant) + n * float.Parse(step, invariant),
			stem + "-" + n.ToString(digits, invariant) + ".png"));
	}

	/// <summary>
	/// Encodes the drawing's current ARGB picture as a PNG and overwrites any file at that path.
	/// </summary>
	private static void Save(IWalkDrawing drawing, string path) {
		(int width, int height, byte[] argb) = drawing.Picture;
		File.WriteAllBytes(path, PngWriter.Encode(width, height, argb));
	}

	/// <summary>
	/// Time the walk world: the drawing's time per frame in milliseconds, past the first frames,
	/// which carry the one-time costs of a run; a run that draws no world frame reports nothing.
	/// </summary>
	private static void Bench(WalkGame game, IWalkDrawing drawing, Script script, uint frames) {
		drawing.DiscardPictures();
		var times = new List<double>();
		var timer = new Stopwatch();
		// Frames showing a 2D screen are simulated but not timed; the stopwatch covers only
		// drawing.World.
		for (uint frame = 0; frame < frames; frame++) {
			FrameOutput output = game.Frame(script.For(frame));
			if (output.Screen.Kind != ScreenKind.None) {
				continue;
			}
			timer.Restart();
			drawing.World(output.Scene, game.LastOverlay,
				ViewPoint.Of(output.Scene.Camera), "");
			times.Add(timer.Elapsed.TotalMilliseconds);
		}
		if (times.Count == 0) {
			return;
		}
		// The first frames carry the one-time costs; the rest are the renderer's steady cost.
		double[] steady = times.Skip(Math.Min(30, times.Count / 4)).OrderBy(t => t).ToArray();
		// The "first" time is the first world frame drawn, not frame 0 if that frame was a screen.
		Console.WriteLine(
			$"bench: {times.Count} frames drawn; the first {times[0]:F1} ms; then mean {steady.Average():F2} ms, median {steady[steady.Length / 2]:F2} ms, p95 {steady[(int)(steady.Length * 0.95)]:F2} ms");
		Console.WriteLine(drawing.Counts);
		Console.WriteLine(
			$"memory: working set {Environment.WorkingSet / 1024.0 / 1024:F0} MB, managed heap {GC.GetTotalMemory(false) / 1024.0 / 1024:F0} MB");
	}

	/// <summary>
	/// The input for each frame of a walk: a recorded session's inputs from --inputs, or the
	/// scripted presses of --use, --answer, --fight, --item, --hold, --disarm, --look-down and
	/// --idle, with --turn FROM,TO holding right over a frame range.
	/// </summary>
	private sealed class Script {
		private readonly IReadOnlyList<ScriptedClick> _clicks;
		private readonly IReadOnlyList<ScriptedClick> _answers;
		private readonly uint? _fightAt;
		private readonly IReadOnlyList<uint> _itemAt;
		/// <summary>
		/// The frame ranges below come from WalkScript.ParseHold and are null when the option is
		/// absent.
		/// </summary>
		private readonly (uint From, uint To)? _forward;
		private readonly IReadOnlyList<uint> _disarmAt;
		private readonly (uint From, uint To)? _lookDown;
		private readonly bool _idle;
		private readonly (uint From, uint To)? _turn;
		/// <summary>
		/// When this has any entries, it replaces all of the scripted options.
		/// </summary>
		private readonly FrameInput[] _recorded;

		public Script(Func<string, string?> option, string[] arguments) {
			_clicks = ScriptedClick.ParseAll(option("--use"));
			_answers = ScriptedClick.ParseAll(option("--answer"));
			// --fight applies only when it parses as a uint.
			_fightAt = uint.TryParse(option("--fight"), out uint a) ? a : null;
			_itemAt = WalkScript.ParseFrames(option("--item"));
			_forward = WalkScript.ParseHold(option("--hold"));
			_disarmAt = WalkScript.ParseFrames(option("--disarm"));
			_lookDown = WalkScript.ParseHold(option("--look-down"));
			_idle = arguments.Contains("--idle");
			_turn = WalkScript.ParseHold(option("--turn"));
			// The frame inputs of the recording's first walk, in order.
			_recorded = option("--inputs") is { } tape
				? [.. TapeReader.Read(TapeWriter.Unpack(SessionRecording.Read(File.ReadAllBytes(tape)).Tape))
					.SkipWhile(e => e is not WalkStartEntry).Skip(1)
					.TakeWhile(e => e is not WalkStartEntry).OfType<FrameEntry>().Select(e => e.Input)]
				: [];
		}

		/// <summary>
		/// Every returned input carries the requested frame number, so a replayed input is
		/// renumbered to match the frame.
		/// </summary>
		public FrameInput For(uint frame) {
			if (_recorded.Length > 0) {
				// Past the recording every frame gets the same fixed input.
				return frame >= _recorded.Length
					? new FrameInput(frame, 33, 0, 0, 0, -1)
					: _recorded[frame] with { FrameNumber = frame };
			}
			FrameInput pressed = WalkScript.For(frame, _clicks, _fightAt, _idle, _itemAt, _forward,
				_disarmAt, _lookDown, _answers);
			// Adds button bit 16 to the scripted presses for frames from FROM up to but not
			// including TO, e.g. --turn 10,20 covers frames 10..19.
			return _turn is { From: {} from, To: {} to } && frame >= from && frame < to
				? pressed with { PressedButtons = (ushort)(pressed.PressedButtons | 16) }
				: pressed;
		}
	}
}
