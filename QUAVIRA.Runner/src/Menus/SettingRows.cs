/*
 * Builds the fixed table of settings-menu rows and the queries and resets over it. Each row pairs
 * a page and label with two functions: one renders a value from a GameSettings, and one returns a
 * changed GameSettings for a step d. The changes written out here build their result with
 * with-expressions over the nested records rather than editing them. Choices from a list step with
 * Next, which wraps, while counters such as difficulty, volume, brightness and sensitivity are
 * clamped at their ends. Of and OnLauncher filter All by page name and Place, and Defaults resets
 * the sections behind one page, so both depend on the page order in Pages.
 */
using System.Globalization;
using ChangeSetting = System.Func<QUAVIRA.Runner.Menus.GameSettings, int, QUAVIRA.Runner.Menus.GameSettings>;

namespace QUAVIRA.Runner.Menus;

/// <summary>
/// Every row of the settings menu: its page, its name, its display and change, and the help for it. A row clamps or
/// wraps values when it changes one.
/// </summary>
public static class SettingRows
{
	/// <summary>The least mouse sensitivity.</summary>
	public const float LeastSensitivity = 0.25f;

	/// <summary>The most mouse sensitivity.</summary>
	public const float MostSensitivity = 3f;

	/// <summary>The sensitivity's step, a quarter.</summary>
	public const float SensitivityStep = 0.25f;

	/// <summary>
	/// Of and Defaults take an index into this list, so its order is the menu's page order.
	/// Defaults also matches these names as strings, so renaming a page needs the same change
	/// there. The rows under "Camera" name a page that is not in this list, so Of never returns
	/// them even apart from their Hidden place.
	/// </summary>
	public static IReadOnlyList<string> Pages { get; } = ["Display", "Mouse", "Keys", "Gameplay", "Sound"];

	/// <summary>The three choices of mouse buttons for looking and walking.</summary>
	private static readonly IReadOnlyList<string> LookButtons =
		["left looks, right looks and walks", "right looks (1)", "right looks (2)"];

	/// <summary>The window sizes the window-size row steps through.</summary>
	public static IReadOnlyList<(int Width, int Height)> Sizes { get; } =
		[(640, 480), (800, 600), (1024, 768), (1280, 720), (1600, 900), (1920, 1080), (2560, 1440)];

	/// <summary>
	/// Each key-changer row's name (its shown label) and the help for the row, by action. The label of a key elsewhere
	/// in the menus is the word it has here.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, (string Label, string Help)> KeyWords =
		new Dictionary<string, (string, string)>
		{
			// The key is the action string that KeyRow receives from KeySettings.Actions, and the
			// same string indexes KeySettings.Defaults in ResetKey. This initializer uses the
			// indexer form, so a repeated key would quietly replace the earlier entry instead of
			// throwing. An action with no entry is labelled and explained by its own name, through
			// KeyLabel and KeyRow.
			["Forward"] = ("Forward", "Walks forward."),
			["Back"] = ("Back", "Walks back."),
			["StepLeft"] = ("Step left", "Steps sideways to the left."),
			["StepRight"] = ("Step right", "Steps sideways to the right."),
			["TurnLeft"] = ("Turn left", "Turns to the left."),
			["TurnRight"] = ("Turn right", "Turns to the right."),
			["LookUp"] = ("Look up", "Tilts the view up."),
			["LookDown"] = ("Look down", "Tilts the view down."),
			["Run"] = ("Run", "Hold to run."),
			["Jump"] = ("Jump", "Jumps, climbs or swims."),
			["Pass"] = ("Pass", "Passes the turn in time-phase."),
			["FightClock"] = ("Time key", "Switches between time-phase (turn by turn) and real time."),
			["Disarm"] = ("Disarm", "Disarms a trap."),
			["Menu"] = ("Menu", "Opens the menu: save, load, settings, quit."),
			["CenterView"] = ("Centre view", "Looks straight ahead again."),
			["SafemodeOverride"] = ("Override", "Hold to target anyone, whatever the safeguard mode (the override key)."),
			["ViewDistanceIn"] = ("Distance in", "Brings the view distance nearer."),
			["ViewDistanceOut"] = ("Distance out", "Takes the view distance farther."),
			["ViewResolution"] = ("View resolution", "The original's half-size view: not in this program."),
			["YAxisToggle"] = ("Up-down axis", "Switches the mouse's up and down motion between tilting and walking."),
			["Pause"] = ("Pause", "Pauses the game."),
			["DialogWindow"] = ("Dialog window", "Makes the dialog window larger or smaller."),
			["TalkHotkey"] = ("Talk", "Chooses the talk action."),
			["FightHotkey"] = ("Fight", "Chooses the fight action."),
			["MagicHotkey"] = ("Magic", "Chooses the magic action."),
			["StealHotkey"] = ("Steal", "Chooses the steal action."),
			["UseHotkey"] = ("Use", "Chooses the use (and give) action."),
			["CarryHotkey"] = ("Carry", "Chooses the carry action."),
			["AutomapHotkey"] = ("Automap", "Opens the map."),
			["Settings"] = ("Open settings", "Opens these settings, on every screen."),
			["InterfaceLook"] = ("Switch look", "Switches the interface look between enhanced and original."),
		};

	/// <summary>The key changers that are off the settings menu and only on the launcher.</summary>
	public static IReadOnlyList<string> UnshownKeys { get; } = ["ViewResolution"];

	/// <summary>The help lines for the sound settings.</summary>
	private static readonly IReadOnlyList<string> SoundHelp =
		[
			"The volume of every sound but the music; 0 is silent.",
			"The music's volume.",
			"The voices' volume.",
			"The sound effects' volume.",
			"The ambient sounds' volume.",
		];

	/// <summary>
	/// The Encounters value is an index into this list, and its row clamps the index to 0 through
	/// Count - 1. With three names, stepping up from 2 gives Clamp(3, 0, 2) = 2, so the value stays
	/// "Often" instead of wrapping the way the look-button row does.
	/// </summary>
	public static IReadOnlyList<string> SpawnNames { get; } = ["Seldom", "Average", "Often"];

	/// <summary>
	/// The Difficulty value indexes this list and is clamped the same way, to 0 through Count - 1,
	/// so the difficulty runs from 0 to 2.
	/// </summary>
	public static IReadOnlyList<string> DifficultyNames { get; } = ["Easy", "Normal", "Hard"];

	/// <summary>
	/// The SafeMode row clamps to 0 through 3 with a literal rather than with Count, so that bound
	/// matches only while this list holds four names.
	/// </summary>
	public static IReadOnlyList<string> SafeguardNames { get; } = ["Safe", "Protected", "Guarded", "Deathmatch"];

	/// <summary>A key changer row's name, for an unfamiliar one the action itself.</summary>
	public static string KeyLabel(string action) => KeyWords.TryGetValue(action, out var words) ? words.Label : action;

	/// <summary>
	/// Every page's rows: the display and camera, the mouse, a key changer for each action, the gameplay and the sound.
	/// Advanced rows are off the settings menu; hidden ones are off both.
	/// </summary>
	public static IReadOnlyList<SettingRow> All { get; } =
	[
		new("Display", "Interface look", s => InterfaceLooks.Name(s.Display.InterfaceLook),
			InterfaceLooks.Stepped) { Help =
			"Enhanced: your own choices below. Original: the original's look (Ctrl-F9)." },
		new("Display", "Window size", s => $"{s.Display.Width} x {s.Display.Height}",
			(s, d) => { var size = Next(Sizes, (s.Display.Width, s.Display.Height), d);
				// Next finds the current (Width, Height) pair in Sizes by tuple equality. A size
				// that is not in the list, such as 1366 x 768, gets IndexOf -1, which Math.Max
				// lifts to 0 before the step is added. From there d = 1 gives index 1 (800 x 600),
				// and d = -1 gives Wrap(-1, 7) = 6 (2560 x 1440). Both fields are set from one
				// pair, so the width and height always match an entry.
				return s with { Display = s.Display with { Width = size.Width, Height = size.Height } }; })
		{ Help = "The window's size when it is not full screen.",
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { Width = fromSaved.Display.Width, Height = fromSaved.Display.Height } } },
		new("Display", "Full screen", s => OnOff(s.Display.Fullscreen),
			(s, _) => s with { Display = s.Display with { Fullscreen = !s.Display.Fullscreen } })
		{ Help = "The game covers the whole display.",
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { Fullscreen = fromSaved.Display.Fullscreen } } },
		new("Display", "Vertical sync", s => OnOff(s.Display.Vsync),
			(s, _) => s with { Display = s.Display with { Vsync = !s.Display.Vsync } },
			Restart: true)
		{ Help = "Waits for the display's refresh, so the picture never tears. At the next start.",
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { Vsync = fromSaved.Display.Vsync } } },
		new("Display", "Anti-aliasing", s => s.Display.Msaa == 1 ? "off" : $"{s.Display.Msaa}x",
			(s, d) => s with { Display = s.Display with { Msaa = Next(DisplaySettings.SampleCounts, s.Display.Msaa, d) } },
			Restart: true)
		{ Help = "Smooths the edges of the 3D world. At the next start.",
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { Msaa = fromSaved.Display.Msaa } } },
		new("Display", "Brightness", s => s.Display.Gamma.ToString("0.0", CultureInfo.InvariantCulture),
			(s, d) => s with { Display = s.Display with { Gamma = Math.Clamp(
				MathF.Round((s.Display.Gamma + 0.1f * d) * 10) / 10, 0.5f, 3f) } })
		{ Help = "Brightens or darkens the picture; 1.0 shows the game's own colours.",
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { Gamma = fromSaved.Display.Gamma } } },
		new("Display", "Interface scaling", s => UiScalingName(s.Display.UiScaling),
			(s, d) => InterfaceLooks.Settle(s with
			{ Display = s.Display with { UiScaling = Next(DisplaySettings.UiScalings, s.Display.UiScaling, d) } }))
		{ Help = "How the original's 640 x 480 screens are enlarged to the window.",
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { UiScaling = fromSaved.Display.UiScaling } } },
		new("Display", "Interface text", s => TextName(s.Display.Text),
			(s, d) => InterfaceLooks.Settle(s with
			{ Display = s.Display with { Text = Next(DisplaySettings.Texts, s.Display.Text, d) } }))
		{ Help = "How the interface's letters are drawn: sharp HD letters, or the game's own.",
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { Text = fromSaved.Display.Text } } },
		new("Display", "Town view", s => s.Display.TownView == "edges" ? "panels at the edges" : "original 4:3",
			(s, d) => InterfaceLooks.Settle(s with
			{ Display = s.Display with { TownView = Next(DisplaySettings.TownViews, s.Display.TownView, d) } }))
		{ Help = "In a wide window: the town's panels at the window's edges, or the original 4:3.",
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { TownView = fromSaved.Display.TownView } } },
		new("Display", "Side bands", s => s.Display.SideBands,
			(s, d) => InterfaceLooks.Settle(s with
			{ Display = s.Display with { SideBands = Next(DisplaySettings.SideBandFills, s.Display.SideBands, d) } }))
		{ Help = "What fills the window's sides beside a 4:3 screen: its picture blurred, or black.",
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { SideBands = fromSaved.Display.SideBands } } },
		new("Display", "GPU driver", s => s.Display.GpuDriver.Length == 0 ? "automatic" : s.Display.GpuDriver,
			(s, d) => s with { Display = s.Display with { GpuDriver = Next(DisplaySettings.Drivers, s.Display.GpuDriver, d) } },
			Restart: true)
		{ Help = "The graphics card's driver: automatic (best), Vulkan or Direct3D 12. At the next start.", Place = RowPlace.Advanced,
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { GpuDriver = fromSaved.Display.GpuDriver } } },
		new("Display", "Renderer", s => s.Display.Renderer == "gpu" ? "GPU" : "software",
			(s, d) => s with { Display = s.Display with { Renderer = Next(DisplaySettings.Renderers, s.Display.Renderer, d) } },
			Restart: true)
		{ Help = "The GPU renderer, or the software renderer (for testing).", Place = RowPlace.Hidden,
			Restore = (edited, fromSaved) => edited with
			{ Display = edited.Display with { Renderer = fromSaved.Display.Renderer } } },
		new("Camera", "Start view", s => s.Camera.StartView,
			(s, d) => s with { Camera = s.Camera with { StartView = Next(CameraSettings.Views, s.Camera.StartView, d) } })
		{ Help = "The debug camera's view the window starts in (for testing).", Place = RowPlace.Hidden,
			Restore = (edited, fromSaved) => edited with
			{ Camera = edited.Camera with { StartView = fromSaved.Camera.StartView } } },
		new("Camera", "Debug views", s => OnOff(s.Camera.DebugViews),
			(s, _) => s with { Camera = s.Camera with { DebugViews = !s.Camera.DebugViews } })
		{ Help = "The debug camera's keys F8 to F10 (F7 back) work (for testing).", Place = RowPlace.Hidden,
			Restore = (edited, fromSaved) => edited with
			{ Camera = edited.Camera with { DebugViews = fromSaved.Camera.DebugViews } } },
		new("Camera", "Tactical pick", s => OnOff(s.Camera.TacticalPick),
			(s, _) => s with { Camera = s.Camera with { TacticalPick = !s.Camera.TacticalPick } })
		{ Help = "A click in the debug camera's overhead or behind view picks there (for testing).", Place = RowPlace.Hidden },
		new("Mouse", "Look button", s => LookButtons[s.Mouse.LookButton],
			(s, d) => s with { Mouse = s.Mouse with { LookButton = Wrap(s.Mouse.LookButton + d, LookButtons.Count) } })
		{ Help = "Which mouse buttons look around, and which walk (the original's choices)." },
		new("Mouse", "Sideways motion", s => s.Mouse.SidewaysSteps ? "steps" : "turns",
			(s, _) => s with { Mouse = s.Mouse with { SidewaysSteps = !s.Mouse.SidewaysSteps } })
		{ Help = "Moving the mouse sideways while looking turns the view, or steps sideways." },
		new("Mouse", "Up-down motion", s => s.Mouse.UpDownWalks ? "walks" : "tilts",
			(s, _) => s with { Mouse = s.Mouse with { UpDownWalks = !s.Mouse.UpDownWalks } })
		{ Help = "Moving the mouse up and down while looking tilts the view, or walks." },
		new("Mouse", "Sensitivity", s => s.Mouse.Sensitivity.ToString("0.0#", CultureInfo.InvariantCulture),
			SteppedSensitivity)
		{ Help = "How far the view turns and tilts for a motion of the mouse; 1.0 is the original's." },
		new("Mouse", "Invert up-down", s => OnOff(s.Mouse.InvertUpDown),
			(s, _) => s with { Mouse = s.Mouse with { InvertUpDown = !s.Mouse.InvertUpDown } })
		{ Help = "Turns the mouse's up and down the other way while looking." },
		new("Mouse", "Up-down dead zone", s => s.Mouse.DeadZone == 0 ? "0 (GOG edition)" : "4 (original code)",
			(s, d) => s with { Mouse = s.Mouse with { DeadZone = Next(MouseSettings.DeadZones, s.Mouse.DeadZone, d) } })
		{ Help = "The small up-down motion that is ignored: 0 (the GOG edition) or 4 (for testing).", Place = RowPlace.Hidden },
		.. KeySettings.Actions.Select(KeyRow),
		new("Gameplay", "Random monsters", s => SpawnNames[s.Gameplay.Encounters], (s, d) =>
			s with { Gameplay = s.Gameplay with { Encounters = Math.Clamp(s.Gameplay.Encounters + d, 0, SpawnNames.Count - 1) } })
		{ Help = "How often random monsters appear in the world (the original's spawn frequency)." },
		new("Gameplay", "Monster difficulty", s => DifficultyNames[s.Gameplay.Difficulty], (s, d) =>
			s with { Gameplay = s.Gameplay with { Difficulty = Math.Clamp(s.Gameplay.Difficulty + d, 0, DifficultyNames.Count - 1) } })
		{ Help = "The monsters' toughness (hit points) and fighting skill." },
		new("Gameplay", "Safeguard mode", s => SafeguardNames[s.Gameplay.SafeMode], (s, d) =>
			s with { Gameplay = s.Gameplay with { SafeMode = Math.Clamp(s.Gameplay.SafeMode + d, 0, 3) } })
		{ Help = "Protects friendly characters from your clicks; hold Ctrl to override." },
		new("Gameplay", "View distance", s => ViewDistanceName(s.Gameplay.ViewDistance), (s, d) =>
			s with { Gameplay = s.Gameplay with { ViewDistance = Math.Clamp(s.Gameplay.ViewDistance + 10 * d, 0, 100) } })
		{ Help = "How far you see, and how far creatures notice you: 8 tiles (near) to 16 (far)." },
		new("Gameplay", "Game speed", s => GameSpeedName(s.Gameplay.FightSpeed), (s, d) =>
			s with { Gameplay = s.Gameplay with { FightSpeed = Math.Clamp(s.Gameplay.FightSpeed + d, 0, 10) } })
		{ Help = "The speed of real time, which the time key (T) switches to from time-phase." },
		new("Gameplay", "Movement arrows", s => OffOnName(s.Gameplay.MoveArrows),
			(s, _) => s with { Gameplay = s.Gameplay with { MoveArrows = !s.Gameplay.MoveArrows } })
		{ Help = "Arrow buttons in the world's view to walk with mouse clicks." },
		new("Gameplay", "Look/move cursors", s => OffOnName(s.Gameplay.HelpCursors),
			(s, _) => s with { Gameplay = s.Gameplay with { HelpCursors = !s.Gameplay.HelpCursors } })
		{ Help = "The animated cursors for looking and moving with the mouse." },
		new("Gameplay", "Tooltips", s => OffOnName(s.Interface.Tooltips),
			(s, _) => s with { Interface = s.Interface with { Tooltips = !s.Interface.Tooltips } })
		{ Help = "A button's name shows when the pointer rests on it." },
		new("Gameplay", "Tooltip delay", s => $"{s.Interface.TooltipDelay} ms", (s, d) =>
			s with { Interface = s.Interface with { TooltipDelay = Next(InterfaceSettings.Delays, s.Interface.TooltipDelay, d) } })
		{ Help = "How long the pointer rests before a tooltip shows." },
		.. Enumerable.Range(0, 5).Select(i =>
			new SettingRow("Sound", SoundSettings.Names[i],
				s => $"{s.Sound.Volumes[i]}",
				(s, d) => s with { Sound = s.Sound with { Volumes = [..s.Sound.Volumes.Select((v, k) => k == i ? Math.Clamp(v + 5 * d, 0, 100) : v)] } })
			{ Help = SoundHelp[i] }),
	];

	/// <summary>One key changer row: it shows the action's keys, and a change puts them back to their defaults.</summary>
	static SettingRow KeyRow(string action) => new("Keys", KeyLabel(action),
		s => string.Join(", ", s.Keys.KeysOf(action)),
		ResetKey(action))
	{
		// KeyAction records which action this row changes, because the label alone can differ from
		// the action string. The row's change comes from ResetKey, which ignores the step, so
		// either direction puts the action's bindings back to their defaults. Actions listed in
		// UnshownKeys are placed Advanced, so the menu's Of skips them and OnLauncher lists them
		// after the shown keys.
		KeyAction = action,
		Help = KeyWords.TryGetValue(action, out var words) ? words.Help : action,
		Place = UnshownKeys.Contains(action) ? RowPlace.Advanced : RowPlace.Shown,
	};

	/// <summary>One key back to its default bindings.</summary>
	static ChangeSetting ResetKey(string action) =>
		(s, _) => s with
		{
			Keys = s.Keys with
			{
				Map = new Dictionary<string, IReadOnlyList<string>>(s.Keys.Map) { [action] = KeySettings.Defaults[action] },
			},
		};

	/// <summary>The shown name of an interface text method.</summary>
	public static string TextName(string text) => text switch
	{
		"hdOriginal" => "HD original (the game's letters, smoothed)",
		"original" => "original (the game's letters, scaled)",
		_ => "HD (EB Garamond)",
	};

	/// <summary>The shown name of an interface scaling.</summary>
	public static string UiScalingName(string scaling) => scaling switch
	{
		"smooth" => "smooth, fills the window",
		"integer" => "whole steps (pixels exact)",
		"fsr" => "FSR 1 upscaler (GPU)",
		_ => "sharp, fills the window",
	};

	/// <summary>The view distance row's value: its slider, with the near and far ends named.</summary>
	public static string ViewDistanceName(int slider) => slider switch
		{
			<= 0 => "0 (near)",
			>= 100 => "100 (far)",
			_ => slider.ToString(CultureInfo.InvariantCulture),
		};

	/// <summary>The game speed row's value: its slider, with the real-time and slow-time ends named.</summary>
	public static string GameSpeedName(int slider) => slider switch
		{
			<= 0 => "0 (real time)",
			>= 10 => "10 (slow time)",
			_ => slider.ToString(CultureInfo.InvariantCulture),
		};

	/// <summary>The rows one settings menu page shows.</summary>
	public static IReadOnlyList<SettingRow> Of(int page) =>
		[.. All.Where(row => row.Page == Pages[page] && row.Place == RowPlace.Shown)];

	/// <summary>One page's rows for the launcher: the shown ones, then the advanced.</summary>
	public static IReadOnlyList<SettingRow> OnLauncher(string page) =>
		[.. All.Where(row => row.Page == page && row.Place == RowPlace.Shown),
			.. All.Where(row => row.Page == page && row.Place == RowPlace.Advanced)];

	/// <summary>A page's settings back to their defaults; the display page keeps its GPU driver and renderer, the mouse page its dead zone.</summary>
	public static GameSettings Defaults(GameSettings s, int page)
	{
		// A freshly constructed GameSettings supplies the default value of every section. The
		// switch below copies the sections it needs from this object.
		var defaults = new GameSettings();
		// The Display reset takes the whole default Display but keeps GpuDriver and Renderer from
		// the current settings. Those two rows take effect only at the next start and sit off the
		// menu as Advanced and Hidden. The Camera section is not touched by this reset, so its
		// values carry over from s.
		GameSettings Restore() => s with
		{
			Display = defaults.Display with
			{
				GpuDriver = s.Display.GpuDriver,
				Renderer = s.Display.Renderer,
			},
		};
		// The page index must be 0 through 4 to index Pages. Each arm replaces only its own
		// sections and keeps the rest of s. The Gameplay arm also resets Interface, because the
		// tooltip rows shown on the Gameplay page store their values there. The Mouse arm keeps
		// the hidden dead zone. Any page name that is not matched earlier falls to the last arm
		// and resets Sound.
		return Pages[page] switch
		{
			"Display" => Restore(),
			"Mouse" => s with { Mouse = defaults.Mouse with { DeadZone = s.Mouse.DeadZone } },
			"Keys" => s with { Keys = defaults.Keys },
			"Gameplay" => s with { Gameplay = defaults.Gameplay, Interface = defaults.Interface },
			_ => s with { Sound = defaults.Sound },
		};
	}

	/// <summary>
	/// Lowercase "on" and "off" are used by the Display, Camera and Mouse rows. The Gameplay rows
	/// use OffOnName, which capitalises the words.
	/// </summary>
	static string OnOff(bool on) => on ? "on" : "off";

	/// <summary>The off-and-on text the options pages show.</summary>
	static string OffOnName(bool on) => on ? "On" : "Off";

	/// <summary>A value wrapped into 0 to count - 1.</summary>
	static int Wrap(int value, int count) => ((value % count) + count) % count;

	/// <summary>The sensitivity's steps of a quarter, within its least and most.</summary>
	static GameSettings SteppedSensitivity(GameSettings s, int d)
	{
		// Dividing by the step and rounding snaps the current value to a whole count of quarters
		// before d is added. For example, 1.1 / 0.25 = 4.4 rounds to 4, plus 1 gives 5, so the new
		// value is 1.25. MathF.Round rounds halves to even, so 1.125 gives 4.5, which becomes 4,
		// not 5. At the top, 3 / 0.25 = 12 plus 1 gives 3.25, which the clamp brings back to 3.
		var steps = MathF.Round(s.Mouse.Sensitivity / SensitivityStep) + d;
		return s with { Mouse = s.Mouse with {
			Sensitivity = Math.Clamp(steps * SensitivityStep, LeastSensitivity, MostSensitivity) } };
	}

	/// <summary>The next choice to a value, wrapping at the ends; the first is taken when the value is not a choice.</summary>
	static T Next<T>(IReadOnlyList<T> choices, T current, int step) =>
		choices[Wrap(Math.Max(0, choices.ToList().IndexOf(current)) + step, choices.Count)];
}
