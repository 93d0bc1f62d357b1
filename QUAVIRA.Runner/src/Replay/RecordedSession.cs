using System.Globalization;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Replay;

/// One frame of the trace the recorder wrote: its number, its hook, the clock it was timed by, and the values
/// of the trace's columns.
public sealed record RecordedFrame(int Number, int Hook, uint TimeMs, IReadOnlyList<string> Values);

/// One timed step of ``input.txt``: a cursor move to ``A``/``B``, or key or button ``A`` going down or up.
/// ``AtMs`` counts from the first traced frame; ``Line`` is the script line the step came from.
public readonly record struct RecordedCommand(long AtMs, RecordedCommandKind Kind, int A, int B, int Line);

/// What the recorder wrote to its directory: the trace's frames, and ``input.txt`` brought down to timed
/// commands placed on the clock the log measured them on.
public sealed class RecordedSession
{
    /// The left button as the recorder writes it, above every key code.
    public const int LeftButton = 0x1001;

    /// <summary>
    /// The other two buttons follow LeftButton, also above every key code.
    /// </summary>
    public const int RightButton = 0x1002;
    public const int MiddleButton = 0x1003;

    /// The recorder's trace: a row per frame with its number, its hook and its clock, then a value for every
    /// column.
    public const string TraceFile = "baseline-state.tsv";

    /// The script the recorded visit read its input from.
    public const string ScriptFile = "input.txt";

    /// The log the replay's own visit wrote.
    public const string LogFile = "replay/d6plat.log";

    /// The log the recorder's own visit wrote.
    public const string LogFileOfTheBaseline = "baseline-screen-v3.log";

    /// The trace with each frame's ``ms`` column.
    public const string TraceFileWithFrameMs = "baseline-state-v2.tsv";

    /// The same trace, with the frame's ``ms`` and its blit count.
    public const string TraceFileWithDrawCounts = "baseline-state-v3.tsv";

    /// The per-frame blit count's column, when the trace is a v3.
    public const string DrawsColumn = "rnd";

    /// <summary>
    /// The per-frame clock's column in the v2 and v3 traces.
    /// </summary>
    public const string FrameMsColumn = "ms";

    /// <summary>
    /// Marks read off the log's lines.
    /// </summary>
    private const string FirstFrameMark = "trace: first frame at ";
    private const string CommandDoneMark = "input: line ";
    private const string DoneAt = " done at ";

    /// <summary>
    /// Number, hook and clock.
    /// </summary>
    private const int FixedColumns = 3;

    /// <summary>
    /// The gap between a click's cursor move and its press.
    /// </summary>
    private const int ClickSettleMs = 300;

    /// <summary>
    /// How long a click or a key tap holds down.
    /// </summary>
    private const int ClickPressMs = 100;

    /// The log to read the recording's clock off: the recorder's log if it is among the captures, else what
    /// the replay's own visit wrote.
    public static string LogFileIn(Func<string, bool> exists) =>
        exists(LogFileOfTheBaseline) ? LogFileOfTheBaseline : LogFile;

    /// The trace to play a recording back against: the one whose frames carry their own clock if the
    /// capturing build's among the captures, else the recorder's.
    public static string TraceFileIn(Func<string, bool> exists) =>
        exists(TraceFileWithDrawCounts) ? TraceFileWithDrawCounts
        : exists(TraceFileWithFrameMs) ? TraceFileWithFrameMs : TraceFile;

    /// The blit count of the first frame, or null when the trace carries none or it is zero.
    public int? StartDraws => ColumnIndex(DrawsColumn) is var column and >= 0 && Frames is [var first, ..]
        && int.Parse(first.Values[column], CultureInfo.InvariantCulture) is var count && count > 0 ? count : null;

    /// The trace's columns after the three fixed ones.
    public IReadOnlyList<string> Columns { get; }

    public IReadOnlyList<RecordedFrame> Frames { get; }

    public IReadOnlyList<RecordedCommand> Commands { get; }

    /// How long after the first script line was done the first frame was traced, as the log measured it.
    public long FirstFrameAfterScriptMs { get; }

    private RecordedSession(IReadOnlyList<string> columns, IReadOnlyList<RecordedFrame> frames,
        IReadOnlyList<RecordedCommand> commands, long firstFrameAfterScriptMs)
        => (Columns, Frames, Commands, FirstFrameAfterScriptMs) = (columns, frames, commands, firstFrameAfterScriptMs);

    /// A recording's trace rows, its script brought down to commands, and those commands placed on the log's
    /// clock.
    public static RecordedSession Parse(string[] trace, string[] script, string[] log)
    {
        // The header names the three fixed columns first, then the trace's own.
        var columns = trace[0].TrimStart('#').Split('\t')[FixedColumns..];
        // Blank rows are skipped. A row with a field that does not parse throws.
        var frames = trace.Skip(1).Where(l => l.Length > 0).Select(l =>
        {
            var f = l.Split('\t');
            return new RecordedFrame(int.Parse(f[0], CultureInfo.InvariantCulture),
                int.Parse(f[1], CultureInfo.InvariantCulture), uint.Parse(f[2], CultureInfo.InvariantCulture),
                f[FixedColumns..]);
        }).ToList();
        // Worked out before the script is read, because the script's clock is placed by it.
        var firstFrameAfterScriptMs = ScriptToFirstFrame(log);
        return new RecordedSession(columns, frames,
            RanAt(Script(script, firstFrameAfterScriptMs), log), firstFrameAfterScriptMs);
    }

    /// The index of a named column, or -1 when the trace has none.
    public int ColumnIndex(string name) => Columns.ToList().IndexOf(name);

    /// The time from the first script line done to the first traced frame, both read off the log.
    private static long ScriptToFirstFrame(string[] log)
    {
        long? scriptEnd = null, render = null;
        foreach (var line in log)
        {
            // Only the first done line counts. Later ones are read by RanAt.
            if (scriptEnd is null && line.StartsWith(CommandDoneMark, StringComparison.Ordinal))
            {
                // A done line without " done at " is skipped.
                int at = line.IndexOf(DoneAt, StringComparison.Ordinal);
                if (at > 0)
                    scriptEnd = long.Parse(
                        line[(at + DoneAt.Length)..].Split(' ')[0], CultureInfo.InvariantCulture);
            }
            if (render is null && line.StartsWith(FirstFrameMark, StringComparison.Ordinal))
                render = long.Parse(
                    line[FirstFrameMark.Length..].Split(' ')[0], CultureInfo.InvariantCulture);
        }
        // Example: the first done line at 1700 and the first frame at 4200 give 2500. If the log
        // lacks either mark, this throws rather than guessing an offset.
        return scriptEnd is { } end && render is { } first
            ? first - end
            : throw new InvalidDataException("the replay's log names no script start or no first traced frame");
    }

    /// Each command put on the clock the log says its line was done at, counted from the first traced frame;
    /// the commands as they were when the log names no first frame.
    private static List<RecordedCommand> RanAt(List<RecordedCommand> commands, string[] log)
    {
        long? firstFrame = null;
        var ran = new Dictionary<int, Queue<long>>();
        foreach (var line in log)
        {
            if (firstFrame is null && line.StartsWith(FirstFrameMark, StringComparison.Ordinal))
                firstFrame = long.Parse(
                    line[FirstFrameMark.Length..].Split(' ')[0], CultureInfo.InvariantCulture);
            else if (line.StartsWith(CommandDoneMark, StringComparison.Ordinal))
            {
                int at = line.IndexOf(DoneAt, StringComparison.Ordinal);
                if (at > 0)
                {
                    int numberAt = CommandDoneMark.Length;
                    var number = int.Parse(line[numberAt..at], CultureInfo.InvariantCulture);
                    // Keeps one queue per script line, so a line done several times hands out its
                    // times in order.
                    if (!ran.TryGetValue(number, out var frames)) ran[number] = frames = [];
                    frames.Enqueue(long.Parse(
                        line[(at + DoneAt.Length)..].Split(' ')[0], CultureInfo.InvariantCulture));
                }
            }
        }
        if (firstFrame is { } f)
        {
            // A line's later commands keep their offset from the line's first logged command.
            long? shift = null;
            int shiftLine = 0;
            return [.. commands.Select(c =>
            {
                if (ran.TryGetValue(c.Line, out var frames) && frames.Count > 0)
                {
                    (shiftLine, shift) = (c.Line, frames.Dequeue() - f - c.AtMs);
                    return c with { AtMs = c.AtMs + shift.Value };
                }
                return shift is { } s && shiftLine == c.Line ? c with { AtMs = c.AtMs + s } : c;
            })];
        }
        return commands;
    }

    /// What ``input.txt`` did, each command stamped with the script clock it was sent on.
    private static List<RecordedCommand> Script(string[] lines, long firstFrameAfterScriptMs)
    {
        var commands = new List<RecordedCommand>();
        // The script's clock starts this far before the first traced frame.
        long at = -firstFrameAfterScriptMs;
        for (int i = 0; i < lines.Length; i++)
        {
            // Text after '#' is ignored. Blank lines still count, so i + 1 stays the file's
            // 1-based line number.
            var words = lines[i].Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            switch (words[0])
            {
            // These words take no time and send nothing.
            case "quit":
            case "world":
            case "capture":
                break;
            case "wait":
                at += long.Parse(words[1], CultureInfo.InvariantCulture); break;
            case "move":
                commands.Add(new(at, RecordedCommandKind.Move, int.Parse(words[1], CultureInfo.InvariantCulture),
                    int.Parse(words[2], CultureInfo.InvariantCulture), i + 1));
                break;
            // Unlike "key", these take the recorder's key codes or button names, not the scripts'
            // key names.
            case "down" or "up":
                commands.Add(new(at, words[0] == "down" ? RecordedCommandKind.Down : RecordedCommandKind.Up,
                    KeyCode(words[1]), 0, i + 1));
                break;
            case "click":
                // An optional fourth word names the button as the recorder writes it. Without one,
                // the click uses the left button.
                int button = words.Length > 3 ? KeyCode(words[3]) : LeftButton;
                commands.Add(new(at, RecordedCommandKind.Move, int.Parse(words[1], CultureInfo.InvariantCulture),
                    int.Parse(words[2], CultureInfo.InvariantCulture), i + 1));
                // Example: a click read at t moves at t, presses at t+300 and releases at t+400.
                // The next line starts at t+400. All three commands share the click's line, so
                // RanAt gives only the first of them a logged time unless the log has more; the
                // others move with it.
                at += ClickSettleMs;
                commands.Add(new(at, RecordedCommandKind.Down, button, 0, i + 1));
                at += ClickPressMs;
                commands.Add(new(at, RecordedCommandKind.Up, button, 0, i + 1));
                break;
            case "key":                                             // a key tapped: down, and up ClickPressMs later
                // Names are matched lower-cased. "f3" gives 0x72, and "p" gives 'P' (0x50).
                int pressed = ScriptKey(words[1]);
                commands.Add(new(at, RecordedCommandKind.Down, pressed, 0, i + 1));
                at += ClickPressMs;
                commands.Add(new(at, RecordedCommandKind.Up, pressed, 0, i + 1));
                break;
            default:
                throw new InvalidDataException($"{ScriptFile} line {i + 1}: a command the scripts do not have: {words[0]}");
            }
        }
        return commands;
    }

    /// A key as the scripts name it: by name, F1-F9, a single letter or digit by its key code, else as the
    /// recorder writes one.
    private static int ScriptKey(string word) => word.ToLowerInvariant() switch
    {
        "esc"   => 0x1B,
        "enter" => 0x0D,
        "space" => 0x20,
        "tab"   => 0x09,
        "back"  => 0x08,
        "up"    => 0x26,
        "down"  => 0x28,
        "kleft" => 0x25,
        "kright" => 0x27,
        "shift" => 0x10,
        "ctrl"  => 0x11,
        "alt"   => 0x12,
        ['f', >= '1' and <= '9' and var digit] => 0x70 + digit - '1',
        var letterOrDigit when letterOrDigit is [var c] && char.IsAsciiLetterOrDigit(c)
            => char.ToUpperInvariant(c),
        _ => KeyCode(word),
    };

    /// A key as the recorder writes one: a key code in hex, or one of the three buttons by name.
    private static int KeyCode(string word) => word switch
    {
        "left"   => LeftButton,
        "right"  => RightButton,
        "middle" => MiddleButton,
        _ when word.StartsWith("0x", StringComparison.OrdinalIgnoreCase) =>
            int.Parse(word[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
        _ => throw new InvalidDataException("a key the recorder does not write: " + word),
    };
}

/// Hands each replayed frame the recording's commands due by its clock: the cursor's latest position, the keys
/// and buttons held, that frame's presses and typed text, and a count of what had no effect.
public sealed class SessionInput
{
    /// A delivery due no more than this much past a frame's own clock joins it: measurement slack, not a
    /// run of their own.
    private const long SameFrameMs = 1;

    /// <summary>
    /// The commands in delivery order. _next only moves forward, so For must be called for frames
    /// in order.
    /// </summary>
    private IReadOnlyList<RecordedCommand> _commands;
    /// <summary>
    /// Keys and buttons that are down and not yet up, shared across frames.
    /// </summary>
    private readonly HashSet<int> _held = [];
    private int _next;
    private short _x, _y;

    public SessionInput(IReadOnlyList<RecordedCommand> commands) => _commands = commands;

    /// The recorder's calls that made no program-visible event: each kind, how many, and the first frame hit.
    public SortedDictionary<string, (int Count, int FirstFrame)> Dropped { get; } = [];

    /// <summary>
    /// dueMs alone decides which commands are delivered. frame and elapsedMs are only passed on.
    /// </summary>
    public FrameInput For(int frame, uint elapsedMs, long dueMs)
    {
        string typed = "";
        var buttons = WalkButtons.None;
        var pointer = PointerButtons.None;
        var hotKey = WalkHotKey.None;
        var commands = WalkCommands.None;
        // Commands are taken strictly in list order, so one that is not yet due holds back every
        // command after it, even one stamped earlier. Example: dueMs 500 takes commands at up to
        // 501.
        while (_next < _commands.Count && _commands[_next].AtMs <= dueMs + SameFrameMs)
        {
            var c = _commands[_next];
            switch (c.Kind)
            {
            case RecordedCommandKind.Move:
                (_x, _y) = ((short)c.A, (short)c.B);            // where it lands, to the nearest frame
                // Every move counts as dropped, even though it still sets the cursor.
                Drop("cursor moves (the view's mouse steering, ProcessMouseIO_)", frame);
                break;
            case RecordedCommandKind.Down:
                _held.Add(c.A);
                // Holds the text of every key-down that arrives in this frame, in order.
                typed += TypedOf(c.A);
                // The left button also fires the blaster. Its Pressed flag is set only on the
                // frame its down arrives.
                if (c.A == RecordedSession.LeftButton) { buttons |= WalkButtons.Use; pointer |= PointerButtons.LeftHeld | PointerButtons.LeftPressed; }
                else if (c.A == RecordedSession.RightButton) pointer |= PointerButtons.RightHeld | PointerButtons.RightPressed;
                else if (Commands.TryGetValue(c.A, out var command)) buttons |= command;
                else if (HotKeys.TryGetValue(c.A, out var hotKey2)) hotKey = hotKey2;
                else if (PressedCommands.TryGetValue(c.A, out var acknowledged)) commands |= acknowledged;
                else if (!Bindings.ContainsKey(c.A) && !OverrideKeys.Contains(c.A) && !HeldCommands.ContainsKey(c.A))
                    Drop(c.A == RecordedSession.RightButton ? "right button"
                        : c.A == RecordedSession.MiddleButton ? "middle button"
                        : $"key 0x{c.A:X2}", frame);
                break;
            case RecordedCommandKind.Up:
                // Releasing a key that is not held changes nothing.
                _held.Remove(c.A);
                break;
            }
            _next++;
        }
        // A key still down is sent every frame.
        foreach (var key in _held)
        {
            buttons |= Bindings.GetValueOrDefault(key);
            commands |= HeldCommands.GetValueOrDefault(key);
        }
        // LeftDown and RightDown repeat on every frame the button stays held.
        pointer |= (_held.Contains(RecordedSession.LeftButton) ? PointerButtons.LeftHeld : PointerButtons.None)
            | (_held.Contains(RecordedSession.RightButton) ? PointerButtons.RightHeld : PointerButtons.None);
        Typed = TypedKeys.Of(typed);
        return new FrameInput((uint)frame, elapsedMs, (ushort)buttons, _x, _y, -1)
            { Pointer = pointer, HotKey = hotKey,
              SafeModeOverride = _held.Overlaps(OverrideKeys), Commands = commands };
    }

    /// <summary>
    /// The text from the latest For call. Each call replaces it.
    /// </summary>
    public TypedKeys Typed { get; private set; }

    /// The text a key-down carries, if it reached one, the way the OS turns the window's own presses into text.
    private static string TypedOf(int key) => key switch
    {
        >= 'A' and <= 'Z' => ((char)(key + 32)).ToString(),
        >= '0' and <= '9' or 8 or 13 or 27 or ' ' => ((char)key).ToString(),
        _ => "",
    };

    /// <summary>
    /// Keeps the frame of the first hit and counts every later one.
    /// </summary>
    private void Drop(string kind, int frame)
        => Dropped[kind] = Dropped.TryGetValue(kind, out var t) ? (t.Count + 1, t.FirstFrame) : (1, frame);

    /// The keys the scripts speak and what each is in the enum.
    private static readonly IReadOnlyDictionary<int, WalkButtons> Bindings = new Dictionary<int, WalkButtons>
    {
        [0x26] = WalkButtons.Forward, [0x68] = WalkButtons.Forward,
        [0x28] = WalkButtons.Back, [0x62] = WalkButtons.Back,
        [0x25] = WalkButtons.TurnLeft, [0x67] = WalkButtons.TurnLeft,
        [0x27] = WalkButtons.TurnRight, [0x61] = WalkButtons.TurnRight,
        [0x64] = WalkButtons.StepLeft, [0x66] = WalkButtons.StepRight,
        [0x21] = WalkButtons.LookUp, [0x69] = WalkButtons.LookUp,
        [0x22] = WalkButtons.LookDown, [0x63] = WalkButtons.LookDown,
        [0x10] = WalkButtons.Run, [0xA0] = WalkButtons.Run, [0xA1] = WalkButtons.Run,
        [0x60] = WalkButtons.Jump,                               // num-0: jump
    };

    /// <summary>
    /// Sent only on the frame of the press, never while the key is held.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, WalkButtons> Commands = new Dictionary<int, WalkButtons>
    {
        ['T'] = WalkButtons.CenterView,
        [' '] = WalkButtons.Disarm,
        [0x65] = WalkButtons.FightClock,                 // num-5: toggle timestream
    };

    /// Acknowledged command presses, rising to true.
    private static readonly IReadOnlyDictionary<int, WalkCommands> PressedCommands = new Dictionary<int, WalkCommands>
    {
        ['P'] = WalkCommands.Pause,
        ['W'] = WalkCommands.DialogWindow,
    };

    /// Commands sent every frame their key is held.
    private static readonly IReadOnlyDictionary<int, WalkCommands> HeldCommands = new Dictionary<int, WalkCommands>
    {
        [0x09] = WalkCommands.YAxisHeld,                      // tab
        [0x6B] = WalkCommands.ViewDistanceIn,                 // num-+
        [0x6D] = WalkCommands.ViewDistanceOut,                 // num--
    };

    /// The keys whose state is the OS window's own state rather than the keyboard's, so none joins `Bindings`.
    private static readonly IReadOnlySet<int> OverrideKeys = new HashSet<int> { 0x11, 0xA2, 0xA3 };

    /// The timuner's title row's buttons: F1-F6, each its own `WalkHotKey`.
    private static readonly IReadOnlyDictionary<int, WalkHotKey> HotKeys = new Dictionary<int, WalkHotKey>
    {
        [0x70] = WalkHotKey.Fight, [0x71] = WalkHotKey.Spell,
        [0x72] = WalkHotKey.Thief, [0x73] = WalkHotKey.Use,
        [0x74] = WalkHotKey.Talk, [0x75] = WalkHotKey.Carry,
    };
}
