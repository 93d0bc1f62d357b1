/*
 * Replays a recorded walk session through the product's WalkGame one recorded line at a time and
 * compares the simulation columns the product computes with the recorded ones. StartAt builds the
 * game from a seed worked back from the recording, and Hook gives every world it builds the same
 * callbacks. Run then plays each line: the screen turns due after it, a restart on a detected
 * reload, the frame itself with recorded pointer, keys and length, and a column-by-column tally.
 * The trace's screen turns are split by hook at construction into town, book, world/talk and
 * request tables, each played at its AfterFrame. Seam counts, sound and music logs and several
 * comparisons build up across the run for Summary.
 */
namespace QUAVIRA.Runner.Replay;

using System.Globalization;
using System.Text;
using QUAVIRA.Content.Replay;
using QUAVIRA.Content.Saves;
using QUAVIRA.Core;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Sound;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;

/// <summary>
/// Reruns a walk recording through the product code: the game's own world simulation is made to
/// draw the recording's random numbers (its seed set before each world frame, the recording's
/// seed taken back by as many numbers as the load script drew at the walk's start), and to do its
/// screen events (which in this implementation happen in key handling at the next frame) from the
/// recording's keys and mouse input and cursor positions, and its frame lengths are the
/// recording's: nothing else of the simulation in this implementation reads the system clock, the
/// key-repeat delays are in the input columns, and input is drained exactly at the points of the
/// game's loop.
///
/// What the run shows is the recorded columns at the rate the replay produced them, set against
/// the original's: the cumulative record draw, the draw-spin check (how the game's main loop
/// called the world frame), and the clock, sun fields, reference-object and target, "ui" and "fn"
/// columns — simulation state recomputed by the product code and compared numerically, the same
/// quantities the original's traces hold.
/// </summary>
public sealed class SessionReplay
{
    /// <summary>
    /// Hook numbers of the journal and map book turns; BookOf and the constructor's book filter
    /// accept these alongside hooks 3 to 7.
    /// </summary>
    private const int JournalHook = 56, MapHook = 57;

    public const uint FirstFrameMs = 42;

    /// <summary>
    /// Source of Motion's answers; while null, every mouse-motion read the world makes gets (0, 0).
    /// </summary>
    public RecordedMouse? Mouse { get; set; }

    private readonly RecordedSession _session;
    private readonly WalkStart _start;
    private readonly TownGame? _home;
    private readonly byte[] _creatureRecords;
    private readonly SessionInput _input;
    /// <summary>
    /// Hook-2 (town) turns grouped by the frame they follow; a lookup because one frame can hold
    /// several turns, which PlayTown plays in Turn order.
    /// </summary>
    private readonly ILookup<int, RecordedScreenTurn> _screenTurns;
    /// <summary>
    /// Hook 0 and talk turns by frame; only the first turn of a frame is kept.
    /// </summary>
    private readonly Dictionary<int, RecordedScreenTurn> _worldTurns;
    /// <summary>
    /// Book turns by frame, first per frame only; StatusFrame reads them.
    /// </summary>
    private readonly Dictionary<int, RecordedScreenTurn> _bookTurns;
    /// <summary>
    /// For each entry of OriginalColumns.Computed, the index of that column in a recorded line, in
    /// the same order as the values _read holds, so Run can compare them by position.
    /// </summary>
    private readonly int[] _recordedIndex;
    /// <summary>
    /// Column indexes looked up once. Run tests _frameMs for a negative value and then takes frame
    /// lengths from TimedLength instead.
    /// </summary>
    private readonly int _tgt;
    private readonly int _seed;
    private readonly int _clk;
    private readonly int _frameMs;
    /// <summary>
    /// Record bytes of party slots 0 to 5; a slot the save lacks gets an empty array.
    /// </summary>
    private readonly IReadOnlyList<byte>[] _members = new IReadOnlyList<byte>[6];
    private readonly EntryPlace? _gate;
    private readonly WalkWorld? _worldBefore;
    /// <summary>
    /// Seed from the trace's last screen turn after frame 0, set only when a gate is given;
    /// StartAtTheGate uses it in place of a seed search.
    /// </summary>
    private readonly uint? _gateSeed;
    private int _townTurns;
    private int _townPointerEqual;
    /// <summary>
    /// Assigned by StartAt, which the constructor calls, so it is set before any public member
    /// runs.
    /// </summary>
    private WalkGame _game = null!;
    private OriginalColumns _columns = null!;
    /// <summary>
    /// Column values the FrameStarting callback read at the start of the current world frame; Run
    /// clears it before each frame and throws if it is still null afterwards.
    /// </summary>
    private string?[]? _read;
    /// <summary>
    /// Recorded line whose mouse motion Motion answers from, and how many of its motions have been
    /// used; both reset at every world frame start.
    /// </summary>
    private int _mouseLine;
    private int _mouseRead;
    /// <summary>
    /// Largest gap between consecutive lines' TimeMs that still counts as an ordinary frame; a
    /// larger gap marks a pause, which TimedLength, Pick and Reloads each test.
    /// </summary>
    private const uint PauseMs = 1000;

    /// <summary>
    /// Hook of recorded lines that ran the status frame; Run sends them to StatusFrame unless a
    /// town screen is open.
    /// </summary>
    private const int StatusFrameHook = 1;

    /// <summary>1/352788677: the platform's linear congruential generator's inverse multiplier
    /// modulo 2^32, which yields the seed leading to an observed one by a number of its draws.</summary>
    private const uint InverseMultiplier = 352788677;

    /// <summary>
    /// Most trials SeedLeadingTo runs before settling on its last estimate.
    /// </summary>
    private const int SeedAttempts = 4;

    /// <summary>
    /// How many entries of the music session's record have already been copied into MusicLog.
    /// </summary>
    private int _musicLogged;

    private readonly InterfaceComparison _worldComparison = new(InterfaceComparison.WorldParts);
    private readonly InterfaceComparison _sheetComparison = new(InterfaceComparison.SheetParts);
    private readonly ScreenComparison _townComparison = new();

    /// <summary>
    /// Filled at most once, at the first frame, and only when creature records were given.
    /// </summary>
    public List<(int Slot, string Field, uint Game, uint Dump)> FirstLineDifferences { get; } = [];

    /// <summary>
    /// Seam name to the number of times the replay fed or stood in for something from the
    /// recording; Count adds one per call, sorted by name for Summary.
    /// </summary>
    public SortedDictionary<string, int> Seams { get; } = [];

    public List<(int Frame, SoundCue Cue)> SoundLog { get; } = [];

    private readonly List<ColumnResult> _results = [];
    /// <summary>
    /// Per column, every frame in the run where product and recording agreed, unlike Run's own
    /// tally, which stops at the first difference.
    /// </summary>
    private readonly Dictionary<string, int> _equal = [];

    /// <summary>
    /// Held-item text after the previous sheet frame; the next inventory turn compares it with the
    /// recording's held value, as the state the turn started from.
    /// </summary>
    private string HeldBefore { get; set; } = "-1";

    /// <summary>
    /// One music session handed to every WalkGame this replay builds, so its Record and rules carry
    /// over a reload.
    /// </summary>
    private MusicSession _music = new(_ => 0, true) { Record = [] };

    public List<(int Frame, MusicRequest Request)> MusicLog { get; } = [];

    public List<(int Frame, int Track, int SilenceMs)> MusicStates { get; } = [];

    /// <summary>
    /// Maps a book turn's hook to the sheet book it shows; hooks 3 and 7 both give statistics, and
    /// a null turn or any other hook gives null, which StatusFrame takes as no book to open.
    /// </summary>
    private static SheetBook? BookOf(RecordedScreenTurn? turn) => turn?.Hook switch
    {
        3 or 7 => SheetBook.Statistics,
        4 => SheetBook.Inventory,
        5 => SheetBook.Skills,
        6 => SheetBook.Spells,
        JournalHook => SheetBook.Journal,
        MapHook => SheetBook.Map,
        _ => null,
    };
    private const int TalkHook = 8;
    private const int YesNoHook = 9;
    private const int WarningHook = 10;
    private const int TextHook = 11, SaveLoadHook = 13, KeyHook = 14;
    private readonly InterfaceComparison _talkComparison = new(TalkParts);
    private readonly InterfaceComparison _requestComparison = new(RequestParts);
    /// <summary>
    /// Request turns (hooks 9 to 14, less the key trace's loop-8 turns) by frame; ReadScreens3
    /// replaces this empty default in the constructor.
    /// </summary>
    private ILookup<int, RecordedScreenTurn> _requestTurns =
        Array.Empty<RecordedScreenTurn>().ToLookup(t => t.AfterFrame);
    /// <summary>
    /// Typed text per talk turn frame, built by ReadScreens3.
    /// </summary>
    private Dictionary<int, string> _talkKeys = [];
    /// <summary>
    /// Key-trace characters gathered by PlayRequestLine until the next request turn takes them.
    /// </summary>
    private string _pendingKeys = "";
    /// <summary>
    /// Turn numbers of request turns already played, so a turn PlaysSaveScreenFrame plays ahead is
    /// skipped when PlayTown reaches it.
    /// </summary>
    private readonly HashSet<int> _playedAhead = [];

    /// <summary>
    /// One entry per start or reload: the random numbers that load drew; the gate and follow-on
    /// starts add -1 when Draws finds no match.
    /// </summary>
    public IReadOnlyList<int> StartDraws => _startDraws;
    private readonly List<int> _startDraws = [];

    /// <summary>
    /// Set when the product loaded a save itself, so Run takes the next reload-looking line as that
    /// load instead of starting over again.
    /// </summary>
    private bool _loadedByProduct;

    /// <summary>
    /// Finds a start seed whose load ends on the recorded seed. The first trial loads with the
    /// recorded seed itself; if the load returns it unchanged, the answer is (recorded, 0).
    /// Otherwise Draws counts how far the load advanced the trial seed, and the next trial steps
    /// the recorded seed back by that count. Example: a load that draws 3 numbers advances trial
    /// one by 3, so trial two starts 3 steps before the recorded seed and ends on it, giving (that
    /// seed, 3). After SeedAttempts trials, or when Draws gives up, the last estimate is returned.
    /// </summary>
    private static (uint Seed, int Draws) SeedLeadingTo(uint recorded, Func<uint, uint> load)
    {
        uint seed = recorded;
        int drawn = 0;
        for (int back = 0; back < SeedAttempts; back++)
        {
            uint produced = load(seed);
            if (produced == recorded)
            {
                break;
            }
            if (Draws($"{seed:x8}", $"{produced:x8}") is not { } unit)
            {
                break;
            }
            drawn = unit;
            seed = StepBack(recorded, unit);
        }
        return (seed, drawn);
    }

    /// <summary>
    /// Multiplies by InverseMultiplier once per draw, wrapping modulo 2^32 as unchecked uint
    /// arithmetic does; zero draws return the seed unchanged.
    /// </summary>
    private static uint StepBack(uint seed, int draws)
    {
        for (int step = 0; step < draws; step++)
        {
            seed *= InverseMultiplier;
        }
        return seed;
    }

    public OriginalColumns Columns => _columns;

    /// <summary>
    /// Given to the game as RecordedPick: the hex tgt value of the recorded line for a frame, or 0
    /// past the recording's end.
    /// </summary>
    private uint Pick(uint frame)
    {
        Count("pick (gTargetId from the next line)");
        if (frame >= _session.Frames.Count)
        {
            return 0;
        }
        RecordedFrame line = _session.Frames[(int)frame];
        // A town-turn frame that follows a pause takes its target from the line before the pause
        // instead of its own.
        RecordedFrame source = frame > 0 && _screenTurns.Contains((int)frame)
            && line.TimeMs - _session.Frames[(int)frame - 1].TimeMs > PauseMs
            ? _session.Frames[(int)frame - 1]
            : line;
        return Convert.ToUInt32(source.Values[_tgt], 16);
    }

    /// <summary>
    /// Frame length without an ms column: the time between consecutive lines. Example: lines at
    /// 1000 and 1033 ms give 33; a 1500 ms gap counts as a pause and gives 0.
    /// </summary>
    private uint TimedLength(int n, bool reload)
    {
        if (n == 0 || reload)
        {
            Count("first frame's length (42 ms, from the clk column)");
            return FirstFrameMs;
        }
        uint delta = _session.Frames[n].TimeMs - _session.Frames[n - 1].TimeMs;
        if (delta <= PauseMs)
        {
            return delta;
        }
        Count("frame after a screen's pause (0 ms, from the clk column)");
        return 0;
    }

    /// <summary>
    /// Parses the save, loads the level with the save's bytes attached and builds the replay.
    /// SaveFolder is set in the initializer, after the constructor has built the game its init also
    /// assigns.
    /// </summary>
    public static SessionReplay FromSave(RecordedSession session, ReadOnlyMemory<byte> save, IGameFiles files, byte[] creatureRecords, IReadOnlyList<RecordedScreenTurn>? screenTurns = null, ISaveFolder? saves = null)
    {
        SaveGame game = SaveGameReader.Parse(save);
        return new SessionReplay(session, game, LevelLoader.Load(game, files) with { SaveBytes = save }, creatureRecords, screenTurns)
        {
            SaveFolder = saves,
        };
    }

    public SessionReplay(RecordedSession session, SaveGame save, WalkStart start, byte[] creatureRecords, IReadOnlyList<RecordedScreenTurn>? screenTurns = null, TownGame? home = null, EntryPlace? gate = null, WalkWorld? worldBefore = null)
    {
        _session = session;
        _start = start;
        _home = home;
        _worldBefore = worldBefore;
        _gate = gate;
        // Computed before StartAt, which reads it when a gate is given.
        _gateSeed = GateSeed(gate, screenTurns);
        // Absent screen turns give empty tables, so the lookups below are never null.
        _screenTurns = (screenTurns ?? []).Where(t => t.Hook == 2).ToLookup(t => t.AfterFrame);
        _bookTurns = (screenTurns ?? []).Where(t => t.Hook is >= 3 and < 8 or JournalHook or MapHook)
            .GroupBy(t => t.AfterFrame).ToDictionary(g => g.Key, g => g.First());
        _worldTurns = (screenTurns ?? []).Where(t => t.Hook is 0 or TalkHook)
            .GroupBy(t => t.AfterFrame).ToDictionary(g => g.Key, g => g.First());
        // Fills the request and talk-key tables.
        ReadScreens3(screenTurns);
        _creatureRecords = creatureRecords;
        // Column indexes must be known before StartAt, which parses the seed column and hands Pick
        // (reading tgt) to the game.
        _tgt = session.ColumnIndex("tgt");
        _frameMs = session.ColumnIndex("ms");
        _seed = session.ColumnIndex("seed");
        _clk = session.ColumnIndex("clk");
        for (int i = 0; i < _members.Length; i++)
        {
            _members[i] = save.Members.FirstOrDefault(m => m.Slot == i)?.Record ?? Array.Empty<byte>();
        }
        // Only counts a seam; the records themselves are stored above.
        if (creatureRecords != null)
        {
            Count("creature record bytes no C# type holds (mon)");
        }
        // Key queue the recorded commands feed; every path that builds a FrameInput draws from it
        // by frame and time.
        _input = new SessionInput(session.Commands);
        _recordedIndex = OriginalColumns.Computed.Select(session.ColumnIndex).ToArray();
        StartAt(0);
    }

    /// <summary>
    /// Plays every town turn, in Turn order, through TownVisitReplay on its own, apart from Run;
    /// gives an empty list when the start has no town or there are no town turns. Null member names
    /// become empty strings.
    /// </summary>
    public IReadOnlyList<TownVisitResult> ReplayTownVisits()
    {
        TownContent? town = _start.Town;
        if (town == null || _screenTurns.Count <= 0)
        {
            return [];
        }
        return TownVisitReplay.Run(
            [.. _screenTurns.SelectMany(g => g).OrderBy(t => t.Turn)],
            town,
            [.. (_start.Game.Texts?.MemberNames ?? Array.Empty<string>()).Select(n => n ?? "")]);
    }

    public IReadOnlyList<ScreenPartResult> TownResults => _townComparison.Results;

    public (int Turns, int PointerEqual) TownTurns => (_townTurns, _townPointerEqual);

    /// <summary>
    /// Attaches the replay to a world: a column reader over it, recorded mouse motion, turn-based
    /// stepping with sound off, and a frame-start callback. StartAt, StartAtTheGate and StartAfter
    /// call it and also set it as the game's WorldEntered and GameLoaded hooks, so any world
    /// entered later gets the same hooks.
    /// </summary>
    private void Hook(WalkWorld world)
    {
        _columns = new OriginalColumns(world, _members, _creatureRecords);
        world.MouseMotion = Motion;
        world.StartTurnBased();
        world.SoundOff = true;
        world.FrameStarting = () =>
        {
            // This snapshot is what Run compares after the frame; a frame that never reaches this
            // point leaves _read null.
            _read = _columns.Read();
            // This game's frames played so far, the recording's line numbering's also.
            _mouseLine = Played + 1;
            _mouseRead = 0;
            // The fields the transcription wrote that the original's version did not keep, as
            // soon as the version is known (the first frame's host context).
            if (Played == 0 && _creatureRecords is { } official
                && FirstLineDifferences.Count == 0)
            {
                FirstLineDifferences.AddRange(_columns.FieldDifferences(official));
            }
            // Dumps are keyed by the recorded line about to play.
            CompareWithDumps(Played + 1);
        };
    }

    /// <summary>
    /// Plays the town and request turns recorded after frame `after`, merged in Turn order. Request
    /// hooks go to PlayRequestLine. A town turn is skipped while no town screen is open or the
    /// save/load screen is up; otherwise it takes input from the key queue at the turn's ms and
    /// time, replaces the pointer with the turn's, plays a frame and compares the hub.
    /// _townPointerEqual counts turns where the queue's own pointer already matched.
    /// </summary>
    private void PlayTown(int after)
    {
        foreach (RecordedScreenTurn turn in _screenTurns[after].Concat(_requestTurns[after])
            .OrderBy(t => t.Turn))
        {
            if (turn.Hook != 2)
            {
                PlayRequestLine(after, turn);
                continue;
            }
            TownScreen? hub = _game.Town;
            if (hub == null || _game.SaveLoad != null)
            {
                continue;
            }
            FrameInput input = _input.For(after, uint.Parse(turn.Values["ms"],
                CultureInfo.InvariantCulture), turn.TimeMs);
            ScreenPointer recorded = turn.Pointer;
            _townPointerEqual += input.MouseX == recorded.X && input.MouseY == recorded.Y
                && (int)input.Pointer == (int)recorded.Buttons ? 1 : 0;
            // The turn's pointer wins over the queue's, and hot keys are cleared for screen turns.
            input = input with
            {
                MouseX = (short)recorded.X,
                MouseY = (short)recorded.Y,
                Pointer = (PointerButtons)recorded.Buttons,
                HotKey = 0,
            };
            Count("screen pointer (the cursor and buttons a screen's turn read, from the screen trace)");
            _game.Frame(input);
            _townComparison.Add(hub.Hub, turn);
            _townTurns++;
        }
    }

    /// <summary>
    /// Prepares a world screen turn. The InputRead callback runs when the screen reads its input:
    /// it logs the comparison, then forces the steered member to the recording's aop value, and
    /// removes itself so it fires once. The returned input carries the turn's pointer and clears
    /// bit 0x0400 of the pressed buttons.
    /// </summary>
    private FrameInput WorldTurn(FrameInput input, RecordedScreenTurn turn)
    {
        WorldInterface ui = _game.Interface.Screen;
        ScreenPointer recorded = turn.Pointer;
        Count("screen pointer (the cursor and buttons a screen's turn read, from the screen trace)");
        ui.InputRead = () =>
        {
            _worldComparison.Add(InterfaceComparison.Signed(ui.LastPick.Field, ui.LastPointer),
                ui.Layout, ui.Steered, _game.World.ReadyModes, turn);
            // The recording's own say: a click on a member in the 3D view steers him.
            int recorded = turn.Number("aop");
            if (ui.Steered != recorded)
            {
                ui.Steered = recorded;
                _game.World.SetSteered(recorded);
                Count("steered member (a click on a member in the 3D view, ProcessAction_'s selection: not ported)");
            }
            ui.InputRead = null;
        };
        return input with { PressedButtons = (ushort)(input.PressedButtons & ~0x0400), MouseX = (short)recorded.X,
            MouseY = (short)recorded.Y, Pointer = (PointerButtons)recorded.Buttons };
    }

    /// <summary>
    /// Plays a status-hook line. A due save-screen turn takes the frame instead. With no sheet open
    /// and no book turn, the frame goes to the screen world frame with buttons cleared, and the
    /// pause is pumped. With a book turn and no sheet, the sheet is opened at the turn's member and
    /// book. Then a frame runs with the trace's pointer, and a book turn is compared field by
    /// field.
    /// </summary>
    private void StatusFrame(RecordedFrame line, FrameInput input)
    {
        if (PlaysSaveScreenFrame(line.Number))
        {
            return;
        }
        _bookTurns.TryGetValue(line.Number, out RecordedScreenTurn? turn);
        if (_game.Sheet == null)
        {
            if (BookOf(turn) is not { } opens)
            {
                Count("screen's world frame (a screen not ported ran the status frame: the save screen, the options)");
                _game.ScreenWorldFrame(input with { PressedButtons = 0, Pointer = 0 });
                PumpScreenPause(line, input.ElapsedMilliseconds);
                return;
            }
            // The member comes from the second value of the turn's ui column.
            _game.OpenSheet(turn!.Number("ui", 1), opens);
            Count("sheet opened from the trace (by a path not ported)");
        }
        ScreenPointer recorded = turn?.Pointer ?? default;
        if (turn != null)
        {
            Count("screen pointer (the cursor and buttons a screen's turn read, from the screen trace)");
        }
        MemberSheet? screen = _game.Sheet?.Sheet;
        ISheetBook? book = screen?.Current;
        // Copied before the frame so the comparison holds the ready modes the turn started from.
        int[] modes = _game.World.ReadyModes.ToArray();
        // Only the map book takes typed keys; other books get none.
        TypedKeys keys = screen?.Current is MapBook ? _input.Typed : default;
        // The book's own pointer is the trace's, not the status console's: PlatformStatus tests
        // the held button itself, and a replay that drops a sheet's release would keep it held.
        _game.Frame(input with { PressedButtons = 0, MouseX = (short)recorded.X, MouseY = (short)recorded.Y,
            Pointer = (PointerButtons)recorded.Buttons, Typed = keys });
        if (turn != null)
        {
            // Both rows are positional: pick, layout fields, member, ready modes, held item
            // (inventory only, otherwise "-") and book number.
            _sheetComparison.Add(
                [InterfaceComparison.Signed(book!.LastPick.Field, recorded).ToString(CultureInfo.InvariantCulture),
                    InterfaceComparison.Fields(book.Layout), book.Member.ToString(CultureInfo.InvariantCulture),
                    string.Join(",", modes), book is InventoryBook ? HeldBefore : "-", ((int)book.Book).ToString(CultureInfo.InvariantCulture)],
                [turn.Values["mouse"], turn.Values["fields"], turn.Number("ui", 1).ToString(CultureInfo.InvariantCulture),
                    turn.Values["rdy"],
                    book is InventoryBook ? turn.Number("ui", 2) < 0 ? "-1"
                        : $"{turn.Number("ui", 2)},{turn.Values["ui"].Split(',')[3]}" : "-",
                    ((int)BookOf(turn).GetValueOrDefault()).ToString(CultureInfo.InvariantCulture)],
                turn);
        }
        // Kept for the next inventory turn, which compares against the held state after this
        // frame.
        HeldBefore = _game.Sheet?.Sheet.Current is InventoryBook inventory ? HeldText(inventory) : "-1";
    }

    /// <summary>
    /// Formats the held item as "slot,&lt;8 hex&gt;&lt;8 hex&gt;": the first word packs Id (low 16
    /// bits) and Condition (high 16), the second Flags, FlagsHigh shifted by 8 and Charges shifted
    /// by 16. Example: slot 2, Id 5, Condition 1, Flags 3, FlagsHigh 0, Charges 10 gives
    /// "2,00010005000a0003". No held slot gives "-1".
    /// </summary>
    private static string HeldText(InventoryBook book)
    {
        if (book.HeldSlot < 0)
        {
            return "-1";
        }
        InventoryItem held = book.Held;
        uint flags = held.Flags | ((uint)held.FlagsHigh << 8) | ((uint)(ushort)held.Charges << 16);
        return $"{book.HeldSlot},{(ushort)held.Id | ((uint)(ushort)held.Condition << 16):x8}{flags:x8}";
    }
    /// <summary>What the sheets compared equal the recording, per part and turn.</summary>
    public IReadOnlyList<ScreenPartResult> SheetResults => _sheetComparison.Results;
    public int SheetTurns => _sheetComparison.Turns;

    public IReadOnlyList<ScreenPartResult> WorldResults => _worldComparison.Results;
    public int WorldTurns => _worldComparison.Turns;

    private bool Reloads(int n) =>
        n > 0 && _session.Frames[n].TimeMs - _session.Frames[n - 1].TimeMs > PauseMs
                  && _session.Frames[n].Values[_clk] == _session.Frames[0].Values[_clk];

    private void Count(string seam) =>
        Seams[seam] = Seams.GetValueOrDefault(seam) + 1;

    /// <summary>
    /// Answers the world's mouse-delta reads from the recorded motions after the current line, one
    /// per read in order; reads past them get (0, 0) and are counted.
    /// </summary>
    private (int X, int Y) Motion()
    {
        if (Mouse == null)
        {
            return (0, 0);
        }
        IReadOnlyList<(int X, int Y)> motion = Mouse.After(_mouseLine);
        if (_mouseRead >= motion.Count)
        {
            Count("mouse motion read beyond the recording's (answered 0)");
            return (0, 0);
        }
        Count("mouse motion (GetMouseDelta_, the platform's: from the trace's baseline-mouse.tsv)");
        return motion[_mouseRead++];
    }

    public IReadOnlyDictionary<int, byte[]> CreatureDumps { get; set; } =
        new Dictionary<int, byte[]>();

    public SortedDictionary<int, List<(int Slot, string Field, uint Game, uint Dump)>>
        DumpDifferences { get; } = [];

    public SortedDictionary<int, List<(int Slot, string Field, uint Game, uint Dump)>>
        ObjectDumpDifferences { get; } = [];

    public IReadOnlyDictionary<int, byte[]> ObjectDumps { get; set; } =
        new Dictionary<int, byte[]>();

    /// <summary>
    /// Keeps only the first comparison per frame, so replaying a frame after a reload leaves the
    /// first result in place.
    /// </summary>
    private void CompareWithDumps(int frame)
    {
        if (CreatureDumps.TryGetValue(frame, out byte[]? creatures)
            && !DumpDifferences.ContainsKey(frame))
        {
            DumpDifferences[frame] = _columns.FieldDifferences(creatures);
        }
        if (ObjectDumps.TryGetValue(frame, out byte[]? objects)
            && !ObjectDumpDifferences.ContainsKey(frame))
        {
            ObjectDumpDifferences[frame] = _columns.ObjectDifferences(objects);
        }
    }

    public FrameOutput? LastOutput { get; private set; }

    /// <summary>
    /// Resets the music rules' playing time and sets the track and silence before Take, restarting
    /// play from a given state.
    /// </summary>
    public void ResumeMusic(int track, int silenceMs)
    {
        _music.Rules.Start();
        _music.Rules.PlayingMs = 0;
        (_music.Rules.Track, _music.Rules.SilenceMs) = (track, silenceMs);
        _music.Rules.Take();
    }

    /// <summary>Takes the sound cues and the music requests the last frame raised, with the frame.</summary>
    private void LogSoundAndMusic(int frame)
    {
        SoundLog.AddRange(_game.LastSounds.Select(c => (frame, c)));
        List<MusicRequest> record = _music.Record;
        // Copies only the records added since the last call.
        while (_musicLogged < record.Count)
        {
            MusicLog.Add((frame, record[_musicLogged]));
            _musicLogged++;
        }
        // One music state per logged frame, whether or not a request was raised.
        MusicStates.Add((frame, _music.Rules.Track, _music.Rules.SilenceMs));
    }

    /// <summary>
    /// The recording's screen turns keyed by their frame — the walk's dialog hooks (9, 10, 11),
    /// the save/load screen (13) and the key trace (14) — with the talk's keys from the key
    /// trace's talk loop turns.
    /// </summary>
    private void ReadScreens3(IReadOnlyList<RecordedScreenTurn>? screenTurns)
    {
        IReadOnlyList<RecordedScreenTurn> turns = screenTurns ?? [];
        // Loop-8 key turns are left out here; they reach the talk screen only as typed text
        // through _talkKeys.
        _requestTurns = turns
            .Where(t => t.Hook is >= 9 and <= KeyHook && !(t.Hook == KeyHook && t.Request("loop") == "8")).ToLookup(t => t.AfterFrame);
        // Each talk frame's keys: the trace's own text-edit loop turns (hook 14, loop 8) since
        // the previous talk turn, up to and including the one at the talk turn's frame.
        _talkKeys = [];
        string keys = "";
        // Turns are walked in list order, so keys belong to the first talk turn that follows them.
        foreach (RecordedScreenTurn turn in turns)
        {
            if (turn.Hook == KeyHook && turn.Request("loop") == "8")
            {
                // A key turn carries its character code in the mouse column.
                keys += (char)turn.Number("mouse");
            }
            else if (turn.Hook == TalkHook)
            {
                // A talk turn with no keys since the last one gets no entry; the buffer resets at
                // every talk turn.
                if (keys.Length > 0)
                {
                    _talkKeys[turn.AfterFrame] = keys;
                }
                keys = "";
            }
        }
    }

    /// <summary>The parts the talk screen's turns are compared by.</summary>
    public static string[] TalkParts => ["key", "word", "page", "list", "words", "kept", "panel"];

    public static string[] RequestParts => ["screen", "pick", "layout", "state"];

    public WalkGame Game => _game;
    public IReadOnlyList<ColumnResult> Results => _results;
    public int Played { get; private set; }
    public SortedDictionary<string, (int Turns, int FirstFrame)> DroppedInput => _input.Dropped;
    public IReadOnlyDictionary<string, int> EqualFrames => _equal;

    /// <summary>
    /// Plays up to `frames` recorded lines and tallies each computed column: frames equal before
    /// its first difference, the first differing frame with both values and a diagnosis. With
    /// stopWhenAllDiffer it stops once every column has differed. Results replace those of an
    /// earlier call.
    /// </summary>
    public IReadOnlyList<ColumnResult> Run(int frames, bool stopWhenAllDiffer = true)
    {
        var equal = new int[OriginalColumns.Computed.Count];
        var firstDifference = new int?[equal.Length];
        var values = new (string Old, string New, string Why)[equal.Length];
        int stop = Math.Min(frames, _session.Frames.Count);

        for (int n = 0; n < stop; n++)
        {
            RecordedFrame line = _session.Frames[n];
            bool reload = Reloads(n);
            // Turns recorded after this index play before the line's own frame.
            PlayTown(n);
            if (_game.Town != null)
            {
                // A town still open after its turns is left without play.
                _game.SkipTown();
                Count("screen left unplayed (no screen trace for the visit, or it ended in a screen not ported)");
            }
            // The product's own load stands for this reload; only the flag is cleared.
            if (reload && _loadedByProduct)
            {
                _loadedByProduct = false;
            }
            else if (reload)
            {
                Count("reload (the save loaded again from the menus)");
                StartAt(n);
            }
            // The ms column when recorded, else the length worked out from line times.
            uint ms = _frameMs >= 0
                ? uint.Parse(line.Values[_frameMs], CultureInfo.InvariantCulture)
                : TimedLength(n, reload);
            // Cleared so the check below can tell whether this frame reached a world frame start.
            _read = null;
            FrameInput input = WithRecordedCursor(_input.For(line.Number, ms, line.TimeMs), line.Number);
            if (line.Hook == StatusFrameHook && _game.Town == null)
            {
                StatusFrame(line, input);
            }
            else
            {
                // A sheet still open on a line that is not a status frame is closed before the
                // world frame runs.
                if (_game.Sheet != null)
                {
                    _game.CloseSheet();
                    Count("sheet closed where the trace's status frames end (a book not ported: the journal, the map)");
                }
                if (_worldTurns.TryGetValue(line.Number, out RecordedScreenTurn? worldTurn)
                    && _game.Town == null)
                {
                    input = WorldTurn(input, worldTurn);
                    if (worldTurn.Hook == TalkHook)
                    {
                        input = TalkTurn(input, worldTurn);
                    }
                }
                LastOutput = _game.Frame(input);
            }
            LogSoundAndMusic(line.Number);
            Played = n + 1;
            // A null snapshot means no world frame started during this line, and the comparison
            // cannot go on.
            string?[] new_ = _read ?? throw new InvalidOperationException($"frame {line.Number}: the world frame did not reach the trace's point");

            // _equal counts every equal frame; equal[i] counts only frames before the column's
            // first difference, where old, new and the diagnosis are kept.
            for (int i = 0; i < new_.Length; i++)
            {
                string old = line.Values[_recordedIndex[i]];
                if (new_[i] == old)
                {
                    _equal[OriginalColumns.Computed[i]] = _equal.GetValueOrDefault(OriginalColumns.Computed[i]) + 1;
                }
                if (firstDifference[i] == null && new_[i] != old)
                {
                    firstDifference[i] = line.Number;
                    values[i] = (old, new_[i]!, Diagnose(OriginalColumns.Computed[i], n, old, new_[i]!));
                }
                else if (firstDifference[i] == null)
                {
                    equal[i]++;
                }
            }

            if (stopWhenAllDiffer && firstDifference.All(f => f != null))
            {
                break;
            }
        }

        // Columns that never differed get a null first difference and empty strings.
        _results.Clear();
        for (int i = 0; i < equal.Length; i++)
        {
            _results.Add(new ColumnResult(OriginalColumns.Computed[i], equal[i],
                firstDifference[i], values[i].Old ?? "", values[i].New ?? "", values[i].Why ?? ""));
        }
        return _results;
    }

    private string Diagnose(string column, int n, string theirs, string mine)
    {
        WalkWorld world = _game.World;
        switch (column)
        {
            case "seed":
                string from = n != 0 ? _session.Frames[n - 1].Values[_seed] : mine;
                string theirsText = Text(Draws(from, theirs));
                string mineText = Text(Draws(from, mine));
                return $"from frame {n}'s seed {from}: the original drew {theirsText} random numbers in this frame, the product {mineText}";
            case "nmon":
                return "creatures in the table: original " + theirs + ", product " + mine;
            case "clk":
                return $"product clock {world.Simulation.Clock.Hhmm:0000} hhmm, {world.Simulation.Clock.Seconds} s, speed {world.Simulation.Clock.Speed}; the original's: {ClockOf(theirs)}";
            case "rdy":
                return "product ready modes " + string.Join(",", world.ReadyModes);
            case "cam":
                return string.Create(CultureInfo.InvariantCulture, $"product camera at {world.Camera.Position.X:R},{world.Camera.Position.Y:R},{world.Camera.Position.Z:R}, angles {world.Camera.Angles.X:R},{world.Camera.Angles.Y:R},{world.Camera.Angles.Z:R}");
            case "tgt":
                return $"product target {world.Simulation.Target:x8}";
            default:
                return "";
        }
    }

    private static string Text(int? draws) => draws is int n ? n.ToString(CultureInfo.InvariantCulture) : "more than 100,000 (or no)";

    /// <summary>
    /// Advances a GameRandom from the first seed until its seed equals the second, returning the
    /// draws taken (0 when equal) or null after 100,000 more; Next(1) serves only to advance.
    /// </summary>
    private static int? Draws(string fromHex, string toHex)
    {
        var random = new GameRandom(Convert.ToUInt32(fromHex, 16));
        uint to = Convert.ToUInt32(toHex, 16);
        for (int n = 0; n <= 100000; n++)
        {
            if (random.Seed == to)
            {
                return n;
            }
            random.Next(1);
        }
        return null;
    }

    /// <summary>
    /// Reads the recorded clock hash by trying every second within 200 of the product's clock at
    /// the product's speed. Each trial derives hhmm from the seconds: 45296 s gives 12 h (45296 /
    /// 3600 % 24) and 34 min, hhmm 1234. The first match is reported with its offset.
    /// </summary>
    private string ClockOf(string hex)
    {
        uint field = Convert.ToUInt32(hex, 16);
        WorldClock clock = _game.World.Simulation.Clock;
        for (int delta = -200; delta <= 200; delta++)
        {
            // The long addition keeps a negative offset from underflowing before the cast.
            uint seconds = (uint)((long)clock.Seconds + delta);
            if (OriginalColumns.ClockHash(seconds / 3600 % 24 * 100 + seconds / 60 % 60, seconds, clock.Speed) == field)
            {
                return $"{seconds} s ({(delta >= 0 ? "+" : "")}{delta})";
            }
        }
        return "not within 200 s of the product's at the same speed";
    }

    /// <summary>
    /// Writes the report: frames played, start draws, a line per column, then each screen
    /// comparison that had turns, the seams and the dropped input.
    /// </summary>
    public string Summary()
    {
        var text = new StringBuilder();
        text.AppendLine($"replay: {Played} frames played of {_session.Frames.Count} recorded");
        text.AppendLine("the walk's starts drew " + string.Join(" and ", StartDraws) + " random numbers (the NPCs' load scripts); each start seed is its first frame's taken back by as many");
        foreach (ColumnResult row in _results)
        {
            text.AppendLine(row.FirstDifference is int first
                ? $"  {row.Column,-5} held {row.Held,5} frames ({_equal.GetValueOrDefault(row.Column),5} equal in all); first difference at frame {first}: original {row.Original}, product {row.Product}{(row.Diagnosis.Length > 0 ? "; " + row.Diagnosis : "")}"
                : $"  {row.Column,-5} held all {row.Held} frames played");
        }
        if (_townTurns > 0)
        {
            // The recording's own townscape turns: the product's hub on the replayed input.
            text.AppendLine($"the town's hub through the product's game: {_townTurns} turns played (the script's own cursor and buttons would equal the turn's on {_townPointerEqual})");
            foreach (ScreenPartResult row in _townComparison.Results)
            {
                text.AppendLine($"  {row.Part,-8} equal on {row.Equal,4} of {_townTurns} turns" +
                    (row.FirstDifference.Length > 0 ? $"; first difference at {row.FirstDifference}" : ""));
            }
            if (_game.TownAsked.Count > 0)
            {
                text.AppendLine("  asked of screens this replay does not have: "
                    + string.Join(", ", _game.TownAsked.Distinct()));
            }
        }
        if (_worldComparison.Turns > 0)
        {
            // The world screen's interface, the recording's own turns on the product's screen.
            text.AppendLine($"the world screen's interface: {_worldComparison.Turns} turns compared");
            foreach (string line in _worldComparison.Report())
            {
                text.AppendLine(line);
            }
            if (_game.Interface.Asked.Count > 0)
            {
                text.AppendLine("  asked of screens and rules not ported: " + string.Join(", ", _game.Interface.Asked.Distinct()));
            }
        }
        if (_sheetComparison.Turns > 0)
        {
            // The member's sheet, the recording's book turns on the product's screen.
            text.AppendLine($"the member's sheet: {_sheetComparison.Turns} book turns compared");
            foreach (string line in _sheetComparison.Report())
            {
                text.AppendLine(line);
            }
        }
        Screens3Summary(text);
        text.AppendLine("recorded seams (fed from the recording, counted):");
        foreach ((string seam, int count) in Seams)
        {
            text.AppendLine($"  {seam}: {count}");
        }
        text.AppendLine("input the walk has no counterpart for (dropped):");
        foreach ((string name, (int turns, int first)) in DroppedInput)
        {
            text.AppendLine($"  {name}: {turns}, first at frame {first}");
        }
        return text.ToString();
    }

    /// <summary>The recorded cursor at the next line's game frame; overrides the platform's
    /// tracking except on the walk's own turn frames.</summary>
    public RecordedCursor? Cursor { get; set; }

    /// <summary>
    /// Puts the recorded cursor on the input when one exists for the frame; world-turn frames keep
    /// their own pointer, which WorldTurn sets from the screen trace.
    /// </summary>
    private FrameInput WithRecordedCursor(FrameInput input, int frame)
    {
        if (Cursor?.At(frame) is not var (X, Y) || _worldTurns.ContainsKey(frame))
        {
            return input;
        }
        return input with { MouseX = X, MouseY = Y };
    }

    public int ProductLoads { get; private set; }
    private readonly ISaveFolder? _saveFolder;

    /// <summary>The slots' folder, also handed to a walk game already built.</summary>
    public ISaveFolder? SaveFolder
    {
        get => _saveFolder;
        init
        {
            _saveFolder = value;
            _game.SaveFolder = value;
        }
    }

    /// <summary>The talk screen's turns played on the product's own screen.</summary>
    public InterfaceComparison TalkComparison => _talkComparison;

    /// <summary>The recording's drawing turns played on screens not ported (the save or load
    /// screen, the options): their surface read from the recording, their 3D view the world
    /// screen's last frame.</summary>
    public InterfaceComparison RequestComparison => _requestComparison;

    /// <summary>
    /// Plays one request turn after frame `after`, once per Turn number. Turns after frame 0 are
    /// marked played but skipped. Key-trace turns only add their character to the pending keys; any
    /// other turn plays with those keys, which are then cleared.
    /// </summary>
    private void PlayRequestLine(int after, RecordedScreenTurn turn)
    {
        if (!_playedAhead.Add(turn.Turn))
        {
            return;
        }
        if (after == 0)
        {
            return;
        }
        if (turn.Hook == KeyHook)
        {
            _pendingKeys += (char)turn.Number("mouse");
            return;
        }
        PlayRequest(after, turn, _pendingKeys);
        _pendingKeys = "";
    }

    /// <summary>
    /// When the save/load screen is waiting for a world frame and this frame holds a save/load
    /// turn, plays that turn in place of the status frame and marks it played so PlayTown skips it.
    /// </summary>
    private bool PlaysSaveScreenFrame(int frame)
    {
        if (_game.SaveLoad is not { WorldFrameDue: true }
            || _requestTurns[frame].FirstOrDefault(t => t.Hook == SaveLoadHook) is not { } turn)
        {
            return false;
        }
        _playedAhead.Add(turn.Turn);
        PlayRequest(frame, turn, "");
        return true;
    }

    /// <summary>
    /// Plays a request turn on the screen now up: a question (the save screen's first, else the
    /// game's), then a description text entry, then the save/load screen. Each gets an InputRead
    /// callback that compares the product's state at the moment of reading with the turn. With none
    /// of them up, a "none" row is recorded and no frame runs.
    /// </summary>
    private void PlayRequest(int after, RecordedScreenTurn turn, string keys)
    {
        FrameInput input = _input.For(after, uint.Parse(turn.Values["ms"],
            CultureInfo.InvariantCulture), turn.TimeMs);
        ScreenPointer recorded = turn.Pointer;
        input = input with
        {
            PressedButtons = 0,
            MouseX = (short)recorded.X,
            MouseY = (short)recorded.Y,
            Pointer = (PointerButtons)recorded.Buttons,
            Typed = TypedKeys.Of(keys),
            HotKey = 0,
        };
        Count("screen pointer (the cursor and buttons a screen's turn read, from the screen trace)");
        SaveLoadScreen? screen = _game.SaveLoad;
        ButtonRequest? question = screen?.Question ?? _game.Question;

        // Product row against recorded row; layout argument values are compared only for save/load
        // turns.
        void Compare(int hook, int pick, ScreenLayout layout, string state, bool values) =>
            _requestComparison.Add(
                [hook.ToString(CultureInfo.InvariantCulture), pick.ToString(CultureInfo.InvariantCulture),
                    Places(layout, values), state],
                [turn.Hook.ToString(CultureInfo.InvariantCulture), turn.Values["mouse"],
                    Places(turn.Values["fields"], turn.Hook == SaveLoadHook), turn.Values["req"]],
                turn);

        if (question != null)
        {
            question.InputRead = () => Compare(YesNoHook, InterfaceComparison.Signed((int)question.LastPick, recorded),
                question.Layout, $"answer={question.Pressed} timer={question.PressLeft} text={Under(question.Text, 160)}", false);
        }
        else if (screen?.Description is { } text)
        {
            text.InputRead = () => Compare(TextHook, InterfaceComparison.Signed((int)text.LastPick, recorded),
                text.Layout, $"text={Under(text.Text, 120)} answer={text.Answer} done={(text.Closed ? 1 : 0)} timer={text.PressLeft}", false);
        }
        else if (screen != null)
        {
            screen.InputRead = () => Compare(SaveLoadHook,
                InterfaceComparison.Signed(screen.Layout.FieldAt(recorded.X, recorded.Y), recorded),
                screen.Layout, SaveLoadState(screen), true);
        }
        else
        {
            _requestComparison.Add(["none", "", "", ""],
                [turn.Hook.ToString(CultureInfo.InvariantCulture), turn.Values["mouse"], "", turn.Values["req"]],
                turn);
            return;
        }
        _game.Frame(input);
    }

    /// <summary>
    /// Describes mode, slot, exit and result, then each of slots 0 to 6 that has a header, by its
    /// description cut to 80 characters.
    /// </summary>
    private static string SaveLoadState(SaveLoadScreen screen)
    {
        string state = $"mode={(screen.Restore ? 1 : 0)} slot={screen.State.Slot} exit={(screen.Closed ? 1 : 0)} ret={screen.Result}";
        for (int slot = 0; slot < 7; slot++)
        {
            if (screen.SlotHeaders[slot] is { } header)
            {
                state += $" s{slot}={Under(header.Description, 80)}";
            }
        }
        return state;
    }

    /// <summary>
    /// The product's talk state for a member, as seven parts in TalkParts order; a member with no
    /// inventory entry lists no words.
    /// </summary>
    private string[] TalkState(int member)
    {
        MemberLexicon lexicon = _game.World.Lexicon;
        PartyControls controls = _game.World.Controls;
        TalkRequest talk = _game.Interface.Screen.Talk;
        List<short> words = _game.World.Inventory.Members[member]?.Words ?? [];
        return
        [
            Under(Encoding.Latin1.GetString(lexicon.Typed.ToArray()), 64),
            lexicon.Selected[member].ToString(CultureInfo.InvariantCulture),
            lexicon.First[member].ToString(CultureInfo.InvariantCulture),
            $"{lexicon.List.Count}:{string.Join(",", lexicon.List.Take(64))}",
            string.Join(",", words.Take(64)),
            $"{controls.KeptModes[member]},{controls.KeptData[member]},{controls.KeptTargets[member]}",
            $"{controls.PanelRefresh},{controls.PanelClear},{talk.LastHiLite}",
        ];
    }

    /// <summary>
    /// The recorded talk state in the same seven-part order, read from the turn's request fields.
    /// </summary>
    private static string[] TalkState(RecordedScreenTurn turn) =>
    [
        turn.Request("key") ?? "",
        turn.Request("lex0") ?? "",
        turn.Request("page") ?? "",
        turn.Request("lexn") + ":" + turn.Request("list"),
        turn.Request("words") ?? "",
        $"{turn.Request("tmode")},{turn.Request("tdata")},{turn.Request("ttarg")}",
        $"{turn.Request("refresh")},{turn.Request("clear")},{turn.Request("lasthi")}",
    ];

    /// <summary>
    /// Chains onto the InputRead that WorldTurn set, so the world comparison and steering run first
    /// and the talk comparison after. The frame's typed keys are those ReadScreens3 gathered for
    /// this talk frame.
    /// </summary>
    private FrameInput TalkTurn(FrameInput input, RecordedScreenTurn turn)
    {
        int member = turn.Number("aop");
        WorldInterface ui = _game.Interface.Screen;
        Action? read = ui.InputRead;
        ui.InputRead = () =>
        {
            read?.Invoke();
            _talkComparison.Add(TalkState(member), TalkState(turn), turn);
        };
        return input with { Typed = TypedKeys.Of(_talkKeys.GetValueOrDefault(turn.AfterFrame)) };
    }

    private void Screens3Summary(StringBuilder text)
    {
        foreach ((string name, InterfaceComparison comparison) in new[]
        {
            ("the talk", _talkComparison),
            ("the requests and the save/load screen", _requestComparison),
        })
        {
            if (comparison.Turns != 0)
            {
                text.AppendLine($"{name}: {comparison.Turns} turns compared");
                foreach (string line in comparison.Report())
                {
                    text.AppendLine(line);
                }
            }
        }
    }

    /// <summary>
    /// Runs the screen's turns over a pause: the time to the line indexed by this line's number,
    /// divided by the frame length, less one. Example: a 1000 ms pause at 33 ms gives 29 turns.
    /// Nothing runs past the recording's end or at zero length.
    /// </summary>
    private void PumpScreenPause(RecordedFrame line, uint ms)
    {
        if (line.Number >= _session.Frames.Count || ms == 0)
        {
            return;
        }
        uint pause = _session.Frames[line.Number].TimeMs - line.TimeMs;
        _game.ScreenTurns((int)(pause / ms) - 1, ms);
        Count("a screen's turns (a screen not ported pumped the clock: the options)");
    }

    /// <summary>
    /// The product loaded a save: the new world is hooked and Run is told to skip the matching
    /// reload.
    /// </summary>
    private void LoadedByProduct(WalkWorld world)
    {
        Hook(world);
        _loadedByProduct = true;
        ProductLoads++;
    }

    /// <summary>
    /// Cuts text to at most `most` characters and turns spaces into underscores, so each state part
    /// stays a single token: "Save one" becomes "Save_one".
    /// </summary>
    private static string Under(string text, int most)
    {
        if (text.Length <= most)
        {
            return text.Replace(' ', '_');
        }
        return text.Substring(0, most).Replace(' ', '_');
    }

    /// <summary>
    /// Product layout as "left,top,right,bottom" per field, separated by semicolons, each with its
    /// argument when values is set.
    /// </summary>
    private static string Places(ScreenLayout layout, bool values) =>
        string.Join(";", layout.Fields.Select(f =>
            $"{f.Area.Left},{f.Area.Top},{f.Area.Right},{f.Area.Bottom}" + (values ? $",{f.Argument}" : "")));

    /// <summary>
    /// Recorded layout in the same form: without values, empty entries are dropped and each field
    /// is cut to its first four numbers.
    /// </summary>
    private static string Places(string fields, bool values)
    {
        if (!values)
        {
            return string.Join(";", fields.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(f => string.Join(",", f.Split(',').Take(4))));
        }
        return fields;
    }

    private void StartAt(int line)
    {
        uint Load(uint trial) =>
            new WalkGame(_start with { Game = _start.Game with { RandomSeed = trial } }).World.RandomSeed;

        uint recorded = Convert.ToUInt32(_session.Frames[line].Values[_seed], 16);
        if (_gate is { } gate && _game == null)
        {
            StartAtTheGate(gate, recorded);
            return;
        }
        if (line == 0 && _worldBefore != null)
        {
            StartAfter(_worldBefore);
            return;
        }
        uint seed;
        int draws;
        if (_session.StartDraws is int known && line == 0 && Load(StepBack(recorded, known)) == recorded)
        {
            seed = StepBack(recorded, known);
            draws = known;
        }
        else
        {
            (seed, draws) = SeedLeadingTo(recorded, Load);
        }
        _startDraws.Add(draws);
        // On a reload the new world follows the old one, whose kept state passes over through
        // KeepAcrossTheLoad.
        WalkWorld? before = _game?.World;
        _game = new WalkGame(_start with { Game = _start.Game with { RandomSeed = seed, FollowsAnotherWorld = before != null } })
        {
            RecordedPick = Pick,
            SaveFolder = SaveFolder,
            Music = _music,
            Home = _home,
        };
        if (before != null)
        {
            KeepAcrossTheLoad(before, _game.World);
        }
        // The hooks go on the new world now and on any world or save the game enters later.
        Hook(_game.World);
        _game.WorldEntered = Hook;
        _game.GameLoaded = LoadedByProduct;
        Count("start seed (Random_'s seed at the first frame, less the start's draws)");
    }

    /// <summary>
    /// Starts from a world that came before, carrying on its seed; the start draws are counted from
    /// its seed to the new world's, -1 when Draws finds no match.
    /// </summary>
    private void StartAfter(WalkWorld before)
    {
        _game = new WalkGame(_start with { Game = _start.Game with { RandomSeed = before.RandomSeed, FollowsAnotherWorld = true } })
        {
            RecordedPick = Pick,
            SaveFolder = SaveFolder,
            Music = _music,
            Home = _home,
        };
        _startDraws.Add(Draws($"{before.RandomSeed:x8}", $"{_game.World.RandomSeed:x8}") ?? -1);
        KeepAcrossTheLoad(before, _game.World);
        Hook(_game.World);
        _game.WorldEntered = Hook;
        _game.GameLoaded = LoadedByProduct;
    }

    private static void KeepAcrossTheLoad(WalkWorld before, WalkWorld after) =>
        after.KeepAcrossTheLoad(before);

    /// <summary>
    /// Seed of the trace's last screen turn after frame 0, as hex; null without a gate or such a
    /// turn.
    /// </summary>
    private static uint? GateSeed(EntryPlace? gate, IReadOnlyList<RecordedScreenTurn>? screenTurns)
    {
        if (gate == null || screenTurns?.LastOrDefault(t => t.AfterFrame == 0) is not { } first)
        {
            return null;
        }
        return Convert.ToUInt32(first.Values["seed"], 16);
    }

    /// <summary>
    /// Starts at the gate. The seed is the gate trace's, or else found by a seed search over gate
    /// loads with no home. If the load still ends off the recorded seed, the world is reseeded to
    /// it and the seam counted; the start seam is counted only when no trace seed was given.
    /// </summary>
    private void StartAtTheGate(EntryPlace gate, uint recorded)
    {
        uint seed = _gateSeed ?? SeedLeadingTo(recorded, trial =>
            new WalkGame(_start with { Game = _start.Game with { RandomSeed = trial } }, gate, (TownGame?)null).World.RandomSeed).Seed;
        _game = new WalkGame(_start with { Game = _start.Game with { RandomSeed = seed } }, gate, _home)
        {
            RecordedPick = Pick,
            SaveFolder = SaveFolder,
            Music = _music,
        };
        _startDraws.Add(Draws($"{seed:x8}", $"{_game.World.RandomSeed:x8}") ?? -1);
        if (_game.World.RandomSeed != recorded)
        {
            _game.World.ReseedFromRecording(recorded);
            Count("the gate's load drew otherwise than the original's: the first line's seed set");
        }
        Hook(_game.World);
        _game.WorldEntered = Hook;
        _game.GameLoaded = LoadedByProduct;
        if (_gateSeed == null)
        {
            Count("start seed (Random_'s seed at the first frame, less the start's draws)");
        }
    }
}
