/*
 * Turns the key settings into lookup tables from key names to walking buttons, commands, hot keys
 * and single actions, all built once in the constructor. Every setting name is first passed
 * through the canonical function, and names it maps to null are logged and left out. Held buttons
 * and held commands are answered by running a held-key test over every bound pair and OR-ing the
 * matching flags. The other queries look up one key name or one chord. Settings and InterfaceLook
 * keep their ctrl and alt modifiers as chords.
 */
namespace QUAVIRA.Host.Common
{
    using QUAVIRA.HostApi;
    using QUAVIRA.Runner.Menus;

    internal sealed class KeyBindings
    {
        /// <summary>The keys tab's setting name of every walking button.</summary>
        private static readonly IReadOnlyDictionary<string, WalkButtons> Buttons = new Dictionary<string, WalkButtons>
        {
            ["Forward"] = WalkButtons.Forward,
            ["Back"] = WalkButtons.Back,
            ["StepLeft"] = WalkButtons.StepLeft,
            ["StepRight"] = WalkButtons.StepRight,
            ["TurnLeft"] = WalkButtons.TurnLeft,
            ["TurnRight"] = WalkButtons.TurnRight,
            ["LookUp"] = WalkButtons.LookUp,
            ["LookDown"] = WalkButtons.LookDown,
            ["Run"] = WalkButtons.Run,
            ["Jump"] = WalkButtons.Jump,
        };

        /// <summary>The hot keys, setting to hot key.</summary>
        private static readonly IReadOnlyDictionary<string, WalkHotKey> HotKeyActions = new Dictionary<string, WalkHotKey>
        {
            ["FightHotkey"] = WalkHotKey.Fight,
            ["MagicHotkey"] = WalkHotKey.Spell,
            ["StealHotkey"] = WalkHotKey.Thief,
            ["UseHotkey"] = WalkHotKey.Use,
            ["TalkHotkey"] = WalkHotKey.Talk,
            ["CarryHotkey"] = WalkHotKey.Carry,
            ["AutomapHotkey"] = WalkHotKey.Map,
        };

        /// <summary>The one-shot command keys, setting to command.</summary>
        private static readonly IReadOnlyDictionary<string, WalkCommands> PressedActions = new Dictionary<string, WalkCommands>
        {
            ["Pause"] = WalkCommands.Pause,
            ["DialogWindow"] = WalkCommands.DialogWindow,
        };

        /// <summary>
        /// Maps setting names to commands that are reported for as long as their key is held,
        /// through HeldCommands.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, WalkCommands> HeldActions = new Dictionary<string, WalkCommands>
        {
            ["YAxisToggle"] = WalkCommands.YAxisHeld,
            ["ViewDistanceIn"] = WalkCommands.ViewDistanceIn,
            ["ViewDistanceOut"] = WalkCommands.ViewDistanceOut,
        };
        /// <summary>
        /// One entry for each button and bound key: a button with two keys gives two entries, and a
        /// key may appear under several buttons.
        /// </summary>
        private readonly (WalkButtons Button, string Key)[] _walking;
        private readonly (WalkCommands Command, string Key)[] _heldCommands;

        /// <summary>
        /// A key bound to several pressed actions carries all their flags OR-ed together.
        /// </summary>
        private readonly Dictionary<string, WalkCommands> _pressedCommands = new Dictionary<string, WalkCommands>();
        private readonly HashSet<string> _disarm;

        private readonly HashSet<string> _menu;
        private readonly HashSet<string> _fightClock;
        private readonly HashSet<string> _pass;
        private readonly HashSet<string> _centerView;
        private readonly HashSet<string> _override;
        private readonly HashSet<string> _settings;
        private readonly HashSet<string> _look;
        /// <summary>
        /// A key bound to more than one hot key keeps whichever is written last while HotKeyActions
        /// is enumerated.
        /// </summary>
        private readonly Dictionary<string, WalkHotKey> _hotKeys = new Dictionary<string, WalkHotKey>();

        /// <summary>The bindings of the program's own defaults.</summary>
        public static KeyBindings Default { get; } = new KeyBindings(new KeySettings());

        public KeyBindings(KeySettings keys, Func<string, string> canonical = null)
        {
            // With no canonical function given, names pass through unchanged.
            canonical ??= name => name;
            // Flattens every button's bound keys into (button, key) pairs; ToArray runs Names now,
            // so unknown names are logged once, here.
            this._walking = Buttons
                .SelectMany(element => Names(keys.KeysOf(element.Key), canonical)
                    .Select(name => (element.Value, name)))
                .ToArray();
            this._heldCommands = HeldActions
                .SelectMany(element => Names(keys.KeysOf(element.Key), canonical)
                    .Select(name => (element.Value, name)))
                .ToArray();
            foreach (var element in PressedActions)
            {
                foreach (var name in Names(keys.KeysOf(element.Key), canonical))
                {
                    // GetValueOrDefault gives 0 for the first binding of a key. For example, a key
                    // bound to both Pause and DialogWindow ends as Pause | DialogWindow.
                    this._pressedCommands[name] = this._pressedCommands.GetValueOrDefault(name) | element.Value;
                }
            }

            // These actions only need a membership test, so they are kept as sets; a key listed
            // twice is stored once.
            this._disarm = [.. Names(keys.KeysOf("Disarm"), canonical)];
            this._fightClock = [.. Names(keys.KeysOf("FightClock"), canonical)];
            this._pass = [.. Names(keys.KeysOf("Pass"), canonical)];
            this._centerView = [.. Names(keys.KeysOf("CenterView"), canonical)];
            this._override = [.. Names(keys.KeysOf("SafemodeOverride"), canonical)];

            this._menu = [.. Names(keys.KeysOf("Menu"), canonical)];

            // Chords canonicalises only the key part and rebuilds the chord, so these sets are
            // queried with full chord strings, not bare key names.
            this._settings = [.. Chords(keys.KeysOf("Settings"), canonical)];
            this._look = [.. Chords(keys.KeysOf("InterfaceLook"), canonical)];

            foreach (var element in HotKeyActions)
            {
                foreach (var name in Names(keys.KeysOf(element.Key), canonical))
                {
                    // A later binding of the same key overwrites an earlier one.
                    this._hotKeys[name] = element.Value;
                }
            }
        }

        /// <summary>The walking buttons whose keys are held.</summary>
        public WalkButtons Held(Func<string, bool> isHeld)
        {
            // Starts empty so that nothing held gives 0.
            WalkButtons buttons = 0;
            foreach ((WalkButtons button, string key) in this._walking)
            {
                if (isHeld(key))
                {
                    // Several keys of one button may be held at once; OR-ing keeps the button set
                    // just once.
                    buttons |= button;
                }
            }

            return buttons;
        }

        /// <summary>The held command keys.</summary>
        public WalkCommands HeldCommands(Func<string, bool> isHeld)
        {
            // As with Held, the result is the OR of every command with a held key, or 0 when none
            // is held.
            WalkCommands commands = 0;
            foreach ((WalkCommands command, string key) in this._heldCommands)
            {
                if (isHeld(key))
                {
                    commands |= command;
                }
            }

            return commands;
        }

        public WalkCommands PressedCommands(string key)
        {
            // An unbound key gives 0, meaning no command.
            return this._pressedCommands.GetValueOrDefault(key);
        }

        public bool Disarms(string key)
        {
            return this._disarm.Contains(key);
        }

        public bool SwitchesFightClock(string key)
        {
            return this._fightClock.Contains(key);
        }

        public bool Passes(string key)
        {
            return this._pass.Contains(key);
        }

        public bool CentersView(string key)
        {
            return this._centerView.Contains(key);
        }

        /// <summary>Whether a SafemodeOverride binding's key is held.</summary>
        public bool OverrideHeld(Func<string, bool> isHeld)
        {
            // True as soon as any bound key is held; false when nothing is bound.
            return this._override.Any(isHeld);
        }

        /// <summary>The hot key a key points to, or none.</summary>
        public WalkHotKey HotKey(string key)
        {
            // An unbound key gives the enum's zero value.
            return this._hotKeys.GetValueOrDefault(key);
        }

        /// <summary>Whether a key opens this program's own menu.</summary>
        public bool OpensMenu(string key) => this._menu.Contains(key);

        /// <summary>Whether a chord opens this program's own settings window.</summary>
        public bool OpensSettings(string chord) => this._settings.Contains(chord);

        public bool TogglesLook(string chord) => this._look.Contains(chord);

        /// <summary>
        /// Splits each entry into ctrl, alt and a key name, canonicalises the name, and rebuilds
        /// the chord. An entry whose name canonicalises to null is dropped after Names logs it.
        /// </summary>
        private static IEnumerable<string> Chords(IEnumerable<string> names, Func<string, string> canonical)
        {
            foreach (string entry in names)
            {
                (bool ctrl, bool alt, string name) = KeySettings.Split(entry);
                foreach (string key in Names([name], canonical))
                {
                    yield return KeySettings.Chord(ctrl, alt, key);
                }
            }
        }

        /// <summary>
        /// Lazy, so the log line appears each time the sequence is enumerated; the constructor
        /// enumerates it once per setting.
        /// </summary>
        private static IEnumerable<string> Names(IEnumerable<string> names, Func<string, string> canonical)
        {
            foreach (string name in names)
            {
                string key = canonical(name);
                if (key == null)
                {
                    // An unknown name is reported and skipped rather than failing, so the
                    // remaining bindings still apply.
                    System.Console.WriteLine($"keys: no key named '{name}'; left out");
                }
                else
                {
                    yield return key;
                }
            }
        }
    }
}
