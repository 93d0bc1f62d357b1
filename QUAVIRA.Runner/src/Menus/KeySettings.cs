using System.Text;

namespace QUAVIRA.Runner.Menus;

/// <summary>
///     The key bindings of the game's actions, by action name. A key name may carry the chord prefixes
///     "Ctrl+" and "Alt+", as in "Ctrl+F9".
/// </summary>
public sealed record KeySettings
{
    /// <summary>The keys of every action; the former action name "TextWindow" is read as "DialogWindow" (<see cref="Renamed"/>).</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Map
    {
        get => keyMap;
        init => keyMap = value;
    }

    /// <summary>The keys an action is bound to, its defaults if the map does not hold it.</summary>
    public IReadOnlyList<string> KeysOf(string action)
    {
        // An action outside Actions and absent from the map gets an empty list.
        return Map.TryGetValue(action, out var keys)
            ? keys
            : Defaults.GetValueOrDefault(action, []);
    }

    /// <summary>The key bound to the action: it is taken from every other action, and the action's keys are replaced by this one key.</summary>
    public KeySettings Bound(string action, string key)
    {
        // Only known actions are kept. The key is removed from each of them ignoring case, so
        // binding "up" to Jump leaves Forward with just "Keypad 8".
        Dictionary<string, IReadOnlyList<string>> map = Actions.ToDictionary(a => a, a => (IReadOnlyList<string>)[.. KeysOf(a).Where(k => !string.Equals(k, key, StringComparison.OrdinalIgnoreCase))]);
        map[action] = [key];
        return this with {Map = map};
    }

    /// <summary>Every known action with its keys (its defaults if it has none saved), empty key names left out; a default key of an unsaved action that another action already uses is left out, unknown actions are reported, and the menu gets its default key if it has none.</summary>
    internal KeySettings Validated(List<string> problems)
    {
        // Old names are read as their new ones. An old entry is dropped when its new name is also
        // saved, so the new name wins and ToDictionary meets no duplicate key. A null map gives
        // null, which counts as nothing saved.
        Dictionary<string, IReadOnlyList<string>> saved = Map == null ? null : Map.Where(e => !Renamed.ContainsKey(e.Key) || !this.Map.ContainsKey(Renamed[e.Key]))
                                                                                  .ToDictionary(e => Renamed.GetValueOrDefault(e.Key, e.Key), e => e.Value);
        var map = new Dictionary<string, IReadOnlyList<string>>();
        // A missing or null list falls back to the defaults, but a saved empty list stays empty.
        // Whitespace-only names are removed.
        foreach (string action in Actions)
            map[action] = saved == null || !saved.TryGetValue(action, out IReadOnlyList<string> keys) || keys == null
                              ? Defaults[action]
                              : (IReadOnlyList<string>)[.. keys.Where(k => !string.IsNullOrWhiteSpace(k))];
        // Saved keys always win: only actions filled with defaults lose a key that another action
        // holds. For example, a saved Pass of "T" takes T from an unsaved FightClock and leaves it
        // keyless. Each pass reads the map as trimmed so far.
        foreach (string action in Actions.Where(a => saved == null || !saved.ContainsKey(a)))
        {
            HashSet<string> taken = Actions.Where(a => a != action).SelectMany(a => map[a]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (string key in map[action].Where(k => taken.Contains(k)))
                problems.Add($"key {key} of '{action}' is bound to another action: left out");
            map[action] = [.. map[action].Where(k => !taken.Contains(k))];
        }

        // With nothing saved this finds nothing, as Defaults holds exactly the known actions. An
        // old name dropped above is not reported.
        foreach (string action in (saved ?? Defaults).Keys.Except(Actions))
            problems.Add($"key action '{action}' is not known: left out");
        // This must follow the trimming above, since Menu may be saved empty or lose Escape there.
        // Escape is put back without taking it from any other action.
        if (map["Menu"].Count == 0)
        {
            problems.Add("the menu has no key: Escape is used");
            map["Menu"] = Defaults["Menu"];
        }

        return this with {Map = map};
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("KeySettings");
        builder.Append(" { ");
        if(PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <summary>The name of a key with its chord prefixes.</summary>
    public static string Chord(bool ctrl, bool alt, string key)
    {
        // Ctrl always comes before Alt, so re-chording a split "Alt+Ctrl+F9" gives "Ctrl+Alt+F9".
        return (ctrl ? CtrlPrefix : "") + (alt ? AltPrefix : "") + key;
    }

    /// <summary>A key name split into its chord prefixes and the key itself.</summary>
    public static (bool Ctrl, bool Alt, string Key) Split(string name)
    {
        // Prefixes are stripped in any order and number, ignoring case: "alt+Ctrl+F9" gives (true,
        // true, "F9"). The length test keeps a bare "Ctrl+" as the key itself rather than leaving
        // an empty key.
        bool ctrl = false, alt = false;
        while (true)
            if (name.StartsWith(CtrlPrefix, StringComparison.OrdinalIgnoreCase) && name.Length > CtrlPrefix.Length)
            {
                name = name[CtrlPrefix.Length..];
                ctrl = true;
            }
            else if (name.StartsWith(AltPrefix, StringComparison.OrdinalIgnoreCase) && name.Length > AltPrefix.Length)
            {
                name = name[AltPrefix.Length..];
                alt = true;
            }
            else break;
        return (ctrl, alt, name);
    }

    /// <summary>The key of a key name without its chord prefixes.</summary>
    public static string Bare(string name)
    {
        return Split(name).Key;
    }

    /// <inheritdoc cref="Map"/>
    public KeySettings()
    {
        // A fresh instance shares the static Defaults dictionary rather than a copy.
        keyMap = Defaults;
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when
        // printing is reached through deep nesting.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Map = ");
        builder.Append((object)(Map));
        return true;
    }

    /// <summary>Every action that can be bound, in the order of the settings screen.</summary>
    public static IReadOnlyList<string> Actions { get; } = ["Forward", "Back", "StepLeft", "StepRight", "TurnLeft", "TurnRight", "LookUp", "LookDown", "Run", "Jump", "Pass", "FightClock", "Disarm", "Menu", "CenterView", "SafemodeOverride", "ViewDistanceIn", "ViewDistanceOut", "ViewResolution", "YAxisToggle", "Pause", "DialogWindow", "TalkHotkey", "FightHotkey", "MagicHotkey", "StealHotkey", "UseHotkey", "CarryHotkey", "AutomapHotkey", "Settings", "InterfaceLook"];

    /// <summary>The actions whose keys are chords.</summary>
    public static IReadOnlyList<string> ChordActions { get; } = ["Settings", "InterfaceLook"];

    /// <summary>The keys of a fresh game.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Defaults { get; } = new Dictionary<string, IReadOnlyList<string>>
    {
        ["Forward"] = ["Keypad 8", "Up"],
        ["Back"] = ["Keypad 2", "Down"],
        ["StepLeft"] = ["Left", "Keypad 7"],
        ["StepRight"] = ["Right", "Keypad 1"],
        ["TurnLeft"] = ["Keypad 4"],
        ["TurnRight"] = ["Keypad 6"],
        ["LookUp"] = ["PageUp", "Keypad 9"],
        ["LookDown"] = ["PageDown", "Keypad 3"],
        ["Run"] = ["Left Shift", "Right Shift"],
        ["Jump"] = ["Keypad 0"],
        ["Pass"] = ["Space"],
        ["FightClock"] = ["T"],
        ["Disarm"] = ["X"],
        ["Menu"] = ["Escape"],
        ["CenterView"] = ["Keypad 5"],
        ["SafemodeOverride"] = ["Left Ctrl", "Right Ctrl"],
        ["ViewDistanceIn"] = ["Keypad -"],
        ["ViewDistanceOut"] = ["Keypad +"],
        ["ViewResolution"] = ["R"],
        ["YAxisToggle"] = ["Tab"],
        ["Pause"] = ["P"],
        ["DialogWindow"] = ["W"],
        ["TalkHotkey"] = ["Return"],
        ["FightHotkey"] = ["F1"],
        ["MagicHotkey"] = ["F2"],
        ["StealHotkey"] = ["F3"],
        ["UseHotkey"] = ["F4"],
        ["CarryHotkey"] = ["F5"],
        ["AutomapHotkey"] = ["F6"],
        ["Settings"] = ["Alt+T"],
        ["InterfaceLook"] = ["Ctrl+F9"],
    };

    /// <summary>Former action names and the names they are read as.</summary>
    static readonly IReadOnlyDictionary<string, string> Renamed = new Dictionary<string, string>
    {
        ["TextWindow"] = "DialogWindow",
    };

    private const string CtrlPrefix = "Ctrl+";

    private const string AltPrefix = "Alt+";

    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> keyMap;
}
