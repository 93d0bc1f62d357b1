using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Text;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Runner.Menus;

/// <summary>
/// The Options screen, D6OPTIONS.EXC, as the game draws it: a list of values beside its parts - sound volumes,
/// graphics detail, game difficulty, key bindings and the rest, with the options this build offers as well.
/// <see cref="Settings"/> reads them back into the game's own settings, and <see cref="Place"/> is carried on
/// when the screen comes again.
/// </summary>
public sealed class OptionsScreen
{
    // The key screens' list is set in its own font, D6FNT40, when the game files carry it.
    const string ListFont = "D6FNT40.FNT";

    readonly OptionsBook _book;
    readonly GameSettings _settings;

    // Our own rows, the ones the game's screens do not carry - window size, full screen, the renderer,
    // anti-aliasing and the rest. Each one writes the setting it is for, and the stop each row was
    // opened at is kept, so a row that never moved leaves its setting as it was.
    readonly IReadOnlyList<Func<GameSettings, int, GameSettings>> _ours;
    readonly IReadOnlyList<int> _opened;

    readonly SoundCues _sounds = new();
    readonly SoundFrameBuffer _soundFrame = new();
    readonly ScreenFrameBuffer _frame = new(160, 4096);

    public OptionsScreen(GameSettings settings, IGameFiles files, int page, int keyScreen, bool canReset)
    {
        _settings = settings;
        var strings = QUAVIRA.Content.Text.TextReaders.ReadStrings(files.Read("D6STRING.DAT"));
        // Without the font file, the book gets no width function for the key list.
        var keyFont = files.Exists(ListFont) ? QUAVIRA.Content.Text.TextReaders.ReadFont(files.Read(ListFont), ListFont) : null;
        var ours = OurRows();
        _ours = [.. ours.Select(r => r.Set)];
        // These are read in the same order as _ours, and index i must stay the same row in
        // _book.OurRows, _ours and _opened.
        _opened = [.. ours.Select(r => r.Get(settings))];
        // The second sets are built from a fresh settings, beside the ones the screen opened with.
        _book = new OptionsBook(SetsOf(settings), SetsOf(new()), [.. ours.Select(r => r.Row(settings))], strings,
            keyFont == null ? null : keyFont.StrWidth, _sounds, page, keyScreen, canReset)
            { KeyName = OriginalKeyName };
    }

    /// <summary>The key's name as the game's own key lists write it.</summary>
    static string OriginalKeyName(string name) => OriginalKeyNames.TryGetValue(name, out var n) ? n
        : (name.StartsWith("Keypad ", StringComparison.OrdinalIgnoreCase) && name.Length == 8 && char.IsDigit(name[7])
            ? $"NUMPAD{name[7]}" : name.ToUpperInvariant());

    public bool Closed => _book.Closed;

    /// <summary>The page the screen is at and the keys screen it is on, for the screen to remember where it
    /// was left.</summary>
    public (int page, int keyScreen) Place => (_book.Page, _book.KeyScreen);

    /// <summary>Whether a key stroke is being waited for to bind a key.</summary>
    public bool WaitsForKey => _book.Binding >= 0;

    // Whether the screen's reset was asked for; taking it clears it.
    public bool TakeReset() { var r = _book.ResetAsked; _book.ResetAsked = false; return r; }

    public QUAVIRA.HostApi.ScreenFrame Turn(short x, short y, QUAVIRA.HostApi.PointerButtons buttons, uint ms, string keyName)
    {
        _book.Turn(new ScreenPointer(x, y, (ScreenButtons)buttons), (int)ms, keyName);
        // While a question is pending, the frame is the yes/no dialogue at page 0 instead of the
        // options page.
        return _book.Request != null
            ? _frame.Frame(QUAVIRA.HostApi.ScreenKind.Request, 0, 0, _book.Layout.Elements)
            : _frame.Frame(QUAVIRA.HostApi.ScreenKind.Options, _book.Page, 0, _book.Layout.Elements);
    }

    public QUAVIRA.HostApi.SoundFrame TakeSounds() => _soundFrame.Frame(_sounds.Take());

    /// <summary>The settings as the screen has them now, the game's choices and our own rows taken into the
    /// settings the screen was opened with.</summary>
    public GameSettings Settings
    {
        get
        {
            var s = _book.Sets;
            var g = s.Graphics;
            // Graphics is built new rather than copied with "with", so any Graphics member not
            // among the nine stops here takes its fresh default. Game[6] is never read back, to
            // match SetsOf always drawing it at the game's default. g[9] lands in Gameplay,
            // mirroring where SetsOf took it from.
            var settings = _settings with
            {
                Sound = _settings.Sound with { Volumes = [.. s.Sound] },
                Graphics = new() { Level = g[0], View = g[1], Driver = g[2], MipMaps = g[3], Lighting = g[4],
                    MipDetail = g[5], PolygonDetail = g[6], TextureDetail = g[7], Gamma = g[8] },
                Gameplay = _settings.Gameplay with { Preset = s.Game[0], Encounters = s.Game[1], Difficulty = s.Game[2],
                    SafeMode = s.Game[3], MoveArrows = s.Game[4] != 0, HelpCursors = s.Game[5] != 0,
                    FightSpeed = s.Game[7], ViewDistance = g[9] },
                Mouse = _settings.Mouse with { SidewaysSteps = s.MouseAxes[0] != 0, UpDownWalks = s.MouseAxes[1] != 0 },
                // The key pages' actions take the keys the screen holds for them; other actions lose any of those keys.
                Keys = KeysOf(_settings.Keys, s),
            };
            // Our own rows write their settings only where their choice moved from the stop they were opened at,
            // so a setting that sits between stops survives a screen that never touched it.
            for (var i = 0; i < _ours.Count; i++)
                if (_book.OurRows[i].Choice != _opened[i])
                    settings = _ours[i](settings, _book.OurRows[i].Choice);
            // Settle runs last, after our own rows have written their settings.
            return InterfaceLooks.Settle(settings);
        }
    }

    /// <summary>The game's own choice lists, indices to the game's lists, taken from the settings.</summary>
    static OptionSets SetsOf(GameSettings s)
    {
        var g = s.Graphics;
        var p = s.Gameplay;
        var sets = new OptionSets
        {
            Sound = s.Sound.Volumes.ToArray(),
            Graphics = [g.Level, g.View, g.Driver, g.MipMaps, g.Lighting, g.MipDetail, g.PolygonDetail, g.TextureDetail, g.Gamma, p.ViewDistance],
            Game = [p.Preset, p.Encounters, p.Difficulty, p.SafeMode, p.MoveArrows ? 1 : 0, p.HelpCursors ? 1 : 0,
                // This row is always drawn at the game's own default, whatever the settings hold.
                OptionSets.GameDefaults[1][6],
                p.FightSpeed],
            MouseAxes = [s.Mouse.SidewaysSteps ? 1 : 0, s.Mouse.UpDownWalks ? 1 : 0],
        };
        // Each key row shows the first two keys of its action.
        foreach (var (i, action) in KeyActions)
            sets.Keys[i].AddRange(s.Keys.KeysOf(action).Take(2));
        return sets;
    }

    /// <summary>The keys as the screen left them: the key pages' actions take the keys the screen holds for them,
    /// and every other action keeps its keys but those.</summary>
    static KeySettings KeysOf(KeySettings keys, OptionSets sets)
    {
        // Every action's keys are copied into arrays first, so the steps below never change the
        // KeySettings that came in.
        var map = KeySettings.Actions.ToDictionary(a => a, a => (IReadOnlyList<string>)keys.KeysOf(a).ToArray());
        // This replaces the action's whole key list. An action that had more than two keys keeps
        // only what its row holds, and SetsOf filled that row with at most two.
        foreach (var (i, a) in KeyActions)
            map[a] = sets.Keys[i].ToArray();
        // The comparison ignores case, so "w" on another action counts as taken by a key page
        // holding "W".
        var taken = KeyActions.Values.SelectMany(a => map[a]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Indices 11 and 13-16 have no action in KeyActions, so those rows' keys are never filled
        // or read back.
        foreach (var a in KeySettings.Actions.Except(KeyActions.Values))
            map[a] = [.. map[a].Where(k => !taken.Contains(k))];
        return keys with { Map = map };
    }

    // Where a value stands among a row's stops; a float takes the nearest stop.
    internal static int Index<T>(IReadOnlyList<T> list, T value) => Math.Max(0, list.ToList().IndexOf(value));
    /// <summary>
    /// Array.IndexOf finds the stop MinBy picked, so a value between stops shows as the nearest
    /// one. For example, a gamma of 1.25 shows as 1.2, at index 2. When two stops are equally near,
    /// the first wins. An empty list would make MinBy throw.
    /// </summary>
    internal static int Index(float[] list, float value) => Array.IndexOf(list, list.MinBy(v => Math.Abs(v - value)));
    /// <summary>
    /// This array is built anew on every read, so nothing can change the stops between reads.
    /// </summary>
    static float[] Brightness => [0.8f, 1f, 1.2f, 1.4f, 1.6f, 1.8f, 2f];
    static float[] Sensitivity => [0.5f, 0.75f, 1f, 1.5f, 2f];

    // Our own rows, the ones the game's own screens do not carry: display, renderer, interface and mouse.
    // Each row's default is the stop of a fresh settings.
    static List<OurRow> OurRows()
    {
        var d = new GameSettings();
        var sizes = SettingRows.Sizes;
        string[] onOff = ["Off", "On"];
        // The size must equal the number of rows filled below. An empty slot would be null and
        // throw in the Select at the end.
        var rows = new OurRow[14];
        rows[0] = new("Window size", [.. sizes.Select(z => $"{z.Width} x {z.Height}")],
            s => Index(sizes, (s.Display.Width, s.Display.Height)),
            (s, c) => s with { Display = s.Display with { Width = sizes[c].Width, Height = sizes[c].Height } });
        rows[1] = new("Full screen", onOff, s => s.Display.Fullscreen ? 1 : 0,
            (s, c) => s with { Display = s.Display with { Fullscreen = c == 1 } });
        rows[2] = new("Vertical sync", onOff, s => s.Display.Vsync ? 1 : 0,
            (s, c) => s with { Display = s.Display with { Vsync = c == 1 } });
        rows[3] = new("Smoothing", [.. DisplaySettings.SampleCounts.Select(n => n == 1 ? "Off" : $"{n}x")],
            s => Index(DisplaySettings.SampleCounts, s.Display.Msaa),
            (s, c) => s with { Display = s.Display with { Msaa = DisplaySettings.SampleCounts[c] } });
        // Reading maps only "cpu" to "Software"; any other renderer name shows as "Graphics card".
        // Writing indexes DisplaySettings.Renderers, so its order must follow these two labels.
        rows[4] = new("Renderer", ["Graphics card", "Software"], s => s.Display.Renderer == "cpu" ? 1 : 0,
            (s, c) => s with { Display = s.Display with { Renderer = DisplaySettings.Renderers[c] } });
        // The setting is the stop index itself, so its values follow the order of the three
        // labels.
        rows[5] = new("Mouse look", ["Both buttons", "Right button", "Right, other"], s => s.Mouse.LookButton,
            (s, c) => s with { Mouse = s.Mouse with { LookButton = c } });
        rows[6] = new("Card driver", [.. DisplaySettings.Drivers.Select(GpuDrivers.Label)], s => Index(DisplaySettings.Drivers, s.Display.GpuDriver),
            (s, c) => s with { Display = s.Display with { GpuDriver = DisplaySettings.Drivers[c] } });
        rows[7] = new("Brightness", [.. Brightness.Select(b => b.ToString("0.0", CultureInfo.InvariantCulture))],
            s => Index(Brightness, s.Display.Gamma), (s, c) => s with { Display = s.Display with { Gamma = Brightness[c] } });
        // The four labels must line up one to one with DisplaySettings.UiScalings, which the write
        // indexes by stop.
        rows[8] = new("Interface", ["Sharp", "Smooth", "Whole steps", "FSR"], s => Index(DisplaySettings.UiScalings, s.Display.UiScaling),
            (s, c) => s with { Display = s.Display with { UiScaling = DisplaySettings.UiScalings[c] } });
        rows[9] = new("Town view", ["Panels at edges", "Original 4:3"], s => Index(DisplaySettings.TownViews, s.Display.TownView),
            (s, c) => s with { Display = s.Display with { TownView = DisplaySettings.TownViews[c] } });
        rows[10] = new("Side bands", ["Blurred", "Black"], s => Index(DisplaySettings.SideBandFills, s.Display.SideBands),
            (s, c) => s with { Display = s.Display with { SideBands = DisplaySettings.SideBandFills[c] } });
        rows[11] = new("Help texts", onOff, s => s.Interface.Tooltips ? 1 : 0,
            (s, c) => s with { Interface = s.Interface with { Tooltips = c == 1 } });
        rows[12] = new("Help delay", [.. InterfaceSettings.Delays.Select(ms => $"{ms} ms")],
            s => Index(InterfaceSettings.Delays, s.Interface.TooltipDelay),
            (s, c) => s with { Interface = s.Interface with { TooltipDelay = InterfaceSettings.Delays[c] } });
        rows[13] = new("Mouse speed", [.. Sensitivity.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture))],
            s => Index(Sensitivity, s.Mouse.Sensitivity), (s, c) => s with { Mouse = s.Mouse with { Sensitivity = Sensitivity[c] } });
        // Each row's default is its stop for a fresh settings. For example, "Full screen" defaults
        // to 1 only if a fresh settings is full screen.
        return [.. rows.Select(r => r with { Default = r.Get(d) })];
    }

    /// <summary>One of our own rows: what it is called, the stops it takes and how the setting it is for is
    /// read and written.</summary>
    sealed record OurRow(string Label, IReadOnlyList<string> Choices,
        Func<GameSettings, int> Get, Func<GameSettings, int, GameSettings> Set, int Default = 0)
    {
        public OptionsRow Row(GameSettings s) => new(Label, Choices, Get(s), Default);
    }

    // The game's action names behind the key pages' rows, in the game's action order.
    static IReadOnlyDictionary<int, string> KeyActions { get; } = new Dictionary<int, string>
    {
        [0] = "Forward", [1] = "Back", [2] = "StepRight", [3] = "StepLeft", [4] = "TurnRight", [5] = "TurnLeft",
        [6] = "LookUp", [7] = "LookDown", [8] = "CenterView", [9] = "Run", [10] = "Jump", [12] = "SafemodeOverride",
        [17] = "Pause", [18] = "ViewDistanceIn", [19] = "ViewDistanceOut", [20] = "ViewResolution", [21] = "DialogWindow",
        [22] = "FightClock", [23] = "YAxisToggle", [24] = "Pass", [25] = "TalkHotkey", [26] = "FightHotkey",
        [27] = "MagicHotkey", [28] = "StealHotkey", [29] = "UseHotkey", [30] = "CarryHotkey", [31] = "AutomapHotkey",
    };

    /// <summary>How a key is written in the game's own key lists where its name here is spelled otherwise;
    /// any other key is its name in capitals.</summary>
    static IReadOnlyDictionary<string, string> OriginalKeyNames { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Left Shift"] = "LSHIFT", ["Right Shift"] = "RSHIFT", ["Return"] = "RETURN", ["Keypad Enter"] = "ENTER",
        ["PageUp"] = "PGUP", ["PageDown"] = "PGDN", ["Insert"] = "INS", ["Delete"] = "DEL",
        ["Keypad -"] = "SUBTRACT", ["Keypad +"] = "ADD", ["Keypad *"] = "MULTIPLY", ["Keypad ."] = "DECIMAL", ["Keypad /"] = "DIVIDE",
        ["Left Ctrl"] = "LCTRL", ["Right Ctrl"] = "RCTRL",
    };
}
