/*
 * Replays a recorded run of the inn against the product's own inn, recruitment requests and party
 * creation, and counts for each screen how often its state agreed with the recorded lines. Run
 * starts at the first inn line and seeds the shared random from it. Play then hands each later
 * line to one screen, in this order: an open button request, then a creation in progress, then the
 * inn. A screen that reads input calls back into Compare, which consumes the current line, scores
 * it and realigns the random to the recorded seed. A line no screen consumed is scored as missed
 * against the screen its hook names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUAVIRA.Content.Saves;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Screens;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Runner.Replay;

/// <summary>
/// Replays the inn's screens: the recruitment yard and the creation chained under a
/// recruitment. The yard is driven line by line through <see cref="Inn.Turn"/>, compared on the
/// mechanic's deterministic random, and reseeded at every recorded roll that differs.
/// </summary>
public sealed class InnReplay : IInnSeams
{
    /// <summary>
    /// Hook numbers tag recorded lines, and Family sorts them into screens by these numbers.
    /// MostListed is the length InnState pads the roster list to, using -1 for empty places.
    /// </summary>
    private const int InnHook = 20, PictureHook = 16, AbilityHook = 17, SkillHook = 18, SpellHook = 19, Question = 9,
        Warning = 10, TextHook = 12, KeyHook = 14, LocalPlayer = 1, MostListed = 15;

    private readonly IReadOnlyList<RecordedScreenTurn> _turns;
    private readonly CreationContent _content;
    private readonly RosterFile _roster;
    private readonly Inn _inn;
    private PartyCreation? _creation;
    private Action? _created;
    private ButtonRequest? _request;
    private Action<int>? _answered;
    /// <summary>
    /// The line being replayed. Play sets it before a screen is stepped, and Compare or Missed
    /// clears it, so a value left after a step means no screen read that line.
    /// </summary>
    private RecordedScreenTurn? _line;
    /// <summary>
    /// _points holds the last ability points read, which Record reports. The other three are totals
    /// for the result: creations begun, members actually made, and reseeds of the random.
    /// </summary>
    private int _points, _creations, _made, _reseeded;
    /// <summary>
    /// Shared by the inn's inventory and every creation. Compare reads its seed and also reseeds
    /// it.
    /// </summary>
    private readonly GameRandom _random = new(0);
    /// <summary>
    /// Comparisons by screen family ("inn", "creation", "request"), created by Of when a family
    /// first appears.
    /// </summary>
    private readonly Dictionary<string, Comparison> _screens = [];

    private InnReplay(IReadOnlyList<RecordedScreenTurn> turns, CreationContent content, bool revertOffered)
    {
        _turns = turns;
        _content = content;
        _roster = new RosterFile(null);
        // The inn gets this instance as its seams, so its recruitment and questions come back
        // through Create and Ask. Each input the inn reads compares its live state with the
        // current line.
        _inn = new Inn(_roster, new TownParty(), new ClassicInnLayout(), this, content.InnTexts, content.Inventory(_random), 0, LocalPlayer, revertOffered)
        {
            InputRead = () => Compare("inn", InnState(_inn, _roster), InnState(_line!)),
        };
    }

    public static InnReplayResult Run(IReadOnlyList<RecordedScreenTurn> turns, CreationContent content)
    {
        // Lines before the first inn line are skipped.
        int first = turns.ToList().FindIndex(t => t.Hook == InnHook);
        var replay = new InnReplay(turns, content, turns[first].Request("recall") == "1");
        // Realigns the random to the first line's seed, so the first comparison starts from the
        // recorded seed.
        replay._random.Reseed(Seed(turns[first]));
        replay.Play(first);
        var parts = new List<InnReplayPart>();
        // One part per family that received at least one line.
        parts.AddRange(replay._screens.Select(s => s.Value.Result(s.Key)));
        return new InnReplayResult(parts, replay._creations, replay._made, replay._reseeded, replay._roster, replay._inn.Party, replay._inn.Left);
    }

    private void Play(int first)
    {
        var presses = new List<byte>();
        // Stops when the inn reports that the party left, even if lines remain.
        for (int i = first; i < _turns.Count && !_inn.Left; i++)
        {
            var turn = _turns[i];
            if (turn.Hook == KeyHook)
            {
                presses.Add((byte)turn.Number("mouse"));
                continue;
            }

            int ms = turn.Number("ms");
            // Advances creation stages that wait without input before the line is exposed, so they
            // do not use up the line.
            while (_creation is { Waiting: true })
                _creation.Turn(default, ms, []);
            _line = turn;
            var request = _request;
            if (request is not null)
            {
                request.Turn(turn.Pointer, ms);
                // The request is cleared before its answer is delivered, so the callback can open
                // a new request through Ask.
                if (request.Closed)
                {
                    _request = null;
                    _answered!(request.Answer);
                }
            }
            else if (_creation is { } creation)
            {
                creation.Turn(turn.Pointer, ms, presses);
                if (creation.Stage == CreationStage.Over)
                    EndCreation(creation);
            }
            else
                _inn.Turn(turn.Pointer, ms);

            presses.Clear();
            // Nothing read this line, so it counts against its screen.
            if (_line is not null)
                Missed(turn);
        }
    }

    /// <summary>
    /// Of a line that no screen of the product read, accounted to the screen it belongs to.
    /// </summary>
    private void Missed(RecordedScreenTurn t)
    {
        // For example, a line with hook 9 (Question) belongs to no creation or inn hook, so it is
        // counted under "request".
        var comparison = Of(Family(t.Hook));
        comparison.Missed($"turn {t.Turn}: hook {t.Hook} read by no screen of the product (inn busy {_inn.Busy}, creation {_creation?.Stage}, request {_request != null})");
        _line = null;
    }

    /// <summary>
    /// Of a line, the screen it belongs to, by the hook the line carries.
    /// </summary>
    private static string Family(int hook) => hook switch
    {
        PictureHook or AbilityHook or SkillHook or SpellHook => "creation",
        InnHook => "inn",
        _ => "request",
    };

    /// <summary>
    /// The part names match the number of product values each family's callers pass to Compare:
    /// three for creation and one each for inn and request. Comparison adds the seed as one more
    /// part.
    /// </summary>
    private Comparison Of(string family) => _screens.TryGetValue(family, out Comparison? comparison)
        ? comparison
        : _screens[family] = new Comparison(family switch
        {
            "creation" => ["request", "layout", "record"],
            "inn" => ["state"],
            _ => ["layout"],
        });

    /// <summary>
    /// Of the product's state and then the original's, each with the random's seed appended;
    /// the random then follows the original's seed before the next screen is compared.
    /// </summary>
    private void Compare(string family, params string[] productAndOriginal)
    {
        // Clearing the line marks it as read, which keeps Play from reporting it as missed.
        var line = _line!;
        _line = null;
        // The arguments are split in half. For example, ReadCreation passes six strings, so half
        // is 3: the first three are the product's values and the last three the original's.
        int half = productAndOriginal.Length / 2;
        // The seeds are compared as text, so the recorded value agrees only when it is written as
        // eight lowercase hex digits.
        string[] mine = [.. productAndOriginal[..half], _random.Seed.ToString("x8", CultureInfo.InvariantCulture)];
        string[] theirs = [.. productAndOriginal[half..], line.Values["seed"]];
        Of(family).Add(line.Turn, mine, theirs);
        // The reseed comes after scoring, so a seed difference is still counted, but the next
        // screen starts from the recorded seed.
        if (_random.Seed != Seed(line))
        {
            _reseeded++;
            _random.Reseed(Seed(line));
        }
    }

    /// <summary>
    /// Of a line, the seed the mechanic's random stood on when it was taken.
    /// </summary>
    private static uint Seed(RecordedScreenTurn line) => uint.Parse(line.Values["seed"], NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the shared random, and registers Observe for every request the creation makes so each
    /// one can be compared as it reads input.
    /// </summary>
    public void Create(int slot, Action done)
    {
        _creations++;
        _created = done;
        _creation = _content.Begin(_random, new ClassicRequestLayout(), slot, 0, null);
        _creation.RequestMade = Observe;
        Observe(_creation.Request);
    }

    /// <summary>
    /// Only a finished creation is written to its slot. Clearing _creation before calling done lets
    /// Play route later lines back to the inn.
    /// </summary>
    private void EndCreation(PartyCreation creation)
    {
        if (creation.Created)
        {
            _made++;
            _roster.Write(creation.Slot, creation.Member, 0);
        }

        _creation = null;
        _created!();
    }

    /// <summary>
    /// Reviewing completes at once, with no screen or line involved.
    /// </summary>
    public void Review(int slot, Action done) => done();

    /// <summary>
    /// Play steps this request before any creation or the inn until it closes, then passes its
    /// answer to the callback.
    /// </summary>
    public void Ask(string text, bool question, Action<int> answered)
    {
        _request = new ButtonRequest(text, new ClassicRequestLayout());
        _answered = answered;
        Observe(_request);
    }

    public void Revert()
    {
    }

    /// <summary>
    /// Only the six listed request types get a read hook. A line sent to any other type is never
    /// read and ends as missed.
    /// </summary>
    private void Observe(object? request)
    {
        Action read = () => ReadCreation(request);
        switch (request)
        {
            case PictureChoice pictures: pictures.InputRead = read; break;
            case AbilityPoints abilities: abilities.InputRead = read; break;
            case SkillChoice skills: skills.InputRead = read; break;
            case SpellChoice spells: spells.InputRead = read; break;
            case TextRequest entry: entry.InputRead = read; break;
            case ButtonRequest button: button.InputRead = read; break;
        }
    }

    /// <summary>
    /// Text and button requests compare only field areas, under "request". Ability points are
    /// stored and then fall through to the creation comparison.
    /// </summary>
    private void ReadCreation(object? request)
    {
        var line = _line!;
        switch (request)
        {
            case TextRequest entry:
                Compare("request", Places(entry.Layout), Places(line.Values["fields"]));
                return;
            case ButtonRequest buttons:
                Compare("request", Places(buttons.Layout), Places(line.Values["fields"]));
                return;
            case AbilityPoints points: _points = points.Points; break;
        }

        var layout = request switch
        {
            PictureChoice pictures => pictures.Layout,
            AbilityPoints abilities => abilities.Layout,
            SkillChoice skills => skills.Layout,
            SpellChoice spells => spells.Layout,
            _ => ScreenLayout.Empty,
        };
        // Any request that is not a picture, ability or skill choice is scored as the spell hook.
        int hook = request is PictureChoice ? PictureHook : request is AbilityPoints ? AbilityHook
            : request is SkillChoice ? SkillHook : SpellHook;
        // Picture layouts compare areas on both sides, while other screens compare full fields
        // against the recorded table as it stands.
        string fields = hook == PictureHook ? Places(layout) : Fields(layout), original = hook == PictureHook ? Places(line.Values["fields"]) : line.Values["fields"];
        // Compares the expected hook with the line's hook, the fields, and the member record. A
        // line that carries another screen's hook therefore shows up in the first part.
        Compare("creation", hook.ToString(CultureInfo.InvariantCulture), fields, Record(_creation!, _points), line.Hook.ToString(CultureInfo.InvariantCulture), original, Record(line));
    }

    /// <summary>
    /// Of a layout's fields: area plus argument.
    /// </summary>
    internal static string Fields(ScreenLayout layout) =>
        string.Join(";", layout.Fields.Select(f => $"{f.Area.Left},{f.Area.Top},{f.Area.Right},{f.Area.Bottom},{f.Argument}"));

    /// <summary>
    /// Of a layout's areas alone, for the screens whose records do not record their arguments.
    /// </summary>
    internal static string Places(ScreenLayout layout) =>
        string.Join(";", layout.Fields.Select(f => $"{f.Area.Left},{f.Area.Top},{f.Area.Right},{f.Area.Bottom}"));

    /// <summary>
    /// Keeps the first four comma values of each non-empty entry. For example, "1,2,3,4,7;" becomes
    /// "1,2,3,4".
    /// </summary>
    internal static string Places(string table) =>
        string.Join(";", table.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(f => string.Join(",", f.Split(',').Take(4))));

    /// <summary>
    /// Of the inn's state: the roster, the party, the yard's pending state and flags, and the
    /// yard's fields.
    /// </summary>
    internal static string InnState(Inn inn, RosterFile roster)
    {
        // Builds the same key order as the line-based overload, so the two states can be compared
        // as a single string.
        var party = inn.Party;
        var listed = RosterRules.Listed(roster);
        var out_ = inn.Status;
        // Each filled slot among the first six is reported with its name and the FNV hash of its
        // roster record.
        string members = string.Join(" ", Enumerable.Range(0, 6).Where(s => party.Records[s] is not null)
            .Select(s => $"m{s}={party.Records[s]!.NameText} h{s}={Fnv(roster.RecordOf(party.Records[s]!))}"));
        // "con" is 0 for an empty party, so nothing is read from Steered in that case.
        return string.Join(" ",
            $"n={listed.Count}",
            "head=" + string.Join(",", roster.Places),
            "val=" + string.Join(",", roster.Values),
            "sel=" + string.Join(",", out_.Selectable.Select(b => b ? 1 : 0)),
            "st=" + string.Join(",", out_.Statuses),
            "list=" + string.Join(",", listed.Concat(Enumerable.Repeat(-1, MostListed - listed.Count))),
            $"localn={party.Count}",
            "locali=" + string.Join(",", party.Order),
            "locals=" + string.Join(",", party.Records.Select(r => r is not null ? 1 : 0)),
            $"con={(party.Count > 0 ? party.Steered : 0)}",
            $"jump={inn.Pending}",
            $"jt={inn.PendingLeft}",
            $"create={(inn.CreateOffered ? 1 : 0)}",
            $"out={(out_.PartyOut ? 1 : 0)}",
            $"recall={(inn.RevertOffered ? 1 : 0)}",
            members,
            "fields=" + Fields(inn.Layout));
    }

    /// <summary>
    /// Of a yard's state as the original's line records it, in the same form.
    /// </summary>
    internal static string InnState(RecordedScreenTurn line)
    {
        // Only the first localn indices of locali are kept. Flag 2 gives create and flag 0 gives
        // out. A "0" in locals marks an empty slot, which gets no member entry.
        int localn = int.Parse(line.Request("localn"), CultureInfo.InvariantCulture);
        string locals = line.Request("locals");
        string[] flags = line.Request("flags").Split(',');
        string members = string.Join(" ", Enumerable.Range(0, 6).Where(s => locals.Split(',')[s] != "0")
            .Select(s => $"m{s}={line.Request($"m{s}")} h{s}={line.Request($"h{s}")}"));
        return string.Join(" ",
            "n=" + line.Request("n"),
            "head=" + line.Request("head"),
            "val=" + line.Request("val"),
            "sel=" + line.Request("sel"),
            "st=" + line.Request("st"),
            "list=" + line.Request("list"),
            $"localn={localn}",
            "locali=" + string.Join(",", line.Request("locali").Split(',').Take(localn)),
            "locals=" + locals,
            "con=" + line.Values["con"],
            "jump=" + line.Request("jump"),
            "jt=" + line.Request("jt"),
            "create=" + flags[2],
            "out=" + flags[0],
            "recall=" + line.Request("recall"),
            members,
            "fields=" + line.Values["fields"]);
    }

    /// <summary>
    /// Of a created member's request keys, in the order the original records them.
    /// </summary>
    private static IReadOnlyList<string> RecordColumns { get; } =
        ["ge", "cl", "ro", "ab", "pts", "roll", "bonus", "pic", "face", "face2", "hp", "sk", "sp", "mana", "name", "h"];

    /// <summary>
    /// Of a created member as the original's line records it.
    /// </summary>
    private static string Record(RecordedScreenTurn line) => string.Join(" ", RecordColumns.Select(c => c + "=" + line.Request(c)));

    /// <summary>
    /// Of a created member from the mechanic rather than from a line: the same record.
    /// </summary>
    private static string Record(PartyCreation creation, int points)
    {
        // Skills 0 to 32 and spells are listed only when non-zero, as "index:value,". For example,
        // SkillPoints[3]=5 gives "3:5,". Spells are read from index 1 but reported from 0 in hex,
        // so SpellsKnown[1]=31 gives "0:1f,".
        var member = creation.Member;
        string skills = string.Concat(Enumerable.Range(0, 33).Where(i => member.SkillPoints[i] != 0).Select(i => $"{i}:{member.SkillPoints[i]},"));
        string spells = string.Concat(Enumerable.Range(0, 42).Where(i => member.SpellsKnown[i + 1] != 0).Select(i => $"{i}:{member.SpellsKnown[i + 1]:x},"));
        string[] values =
        [
            member.Sex.ToString(CultureInfo.InvariantCulture), member.Race.ToString(CultureInfo.InvariantCulture), member.ClassCode.ToString(CultureInfo.InvariantCulture),
            string.Join(",", member.Abilities), points.ToString(CultureInfo.InvariantCulture), string.Join(",", creation.Rolls.Rolls), creation.Rolls.Bonus.ToString(CultureInfo.InvariantCulture),
            member.ModelPicture.ToString(CultureInfo.InvariantCulture), member.Likeness.ToString(CultureInfo.InvariantCulture), member.LikenessMark.ToString(CultureInfo.InvariantCulture),
            $"{member.HitPoints},{member.MaxHitPoints}", skills, spells,
            string.Join(",", member.MaxMana), member.NameText.Replace(' ', '_'), Fnv(MemberRecordBytes.Of(member)),
        ];
        // The values array must follow RecordColumns' order, because each value takes its key by
        // position.
        return string.Join(" ", RecordColumns.Select((c, i) => c + "=" + values[i]));
    }

    /// <summary>
    /// Of a record's bytes: their 64-bit FNV-1a hash in hexadecimal.
    /// </summary>
    public static string Fnv(byte[] bytes)
    {
        // FNV-1a 64-bit offset basis and prime. An empty array hashes to "cbf29ce484222325".
        ulong hash = 14695981039346656037ul;
        foreach (byte b in bytes)
            hash = (hash ^ b) * 1099511628211ul;
        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One screen's comparison: one agreement counter per part of its lines, with the seed as
    /// the last part.
    /// </summary>
    internal sealed class Comparison(string[] parts)
    {
        /// <summary>
        /// Each array has one more slot than there are parts; the extra slot is the seed Compare
        /// appends.
        /// </summary>
        private readonly int[] _held = new int[parts.Length + 1], _equal = new int[parts.Length + 1];
        private readonly string?[] _first = new string?[parts.Length + 1];
        private int _turns;

        public void Add(int turn, string[] product, string[] original)
        {
            // held grows only while every earlier turn agreed. For example, agree, agree, differ,
            // agree gives held 2 and equal 3.
            for (int i = 0; i < product.Length; i++)
            {
                if (product[i] == original[i])
                {
                    _equal[i]++;
                    if (_held[i] == _turns)
                        _held[i]++;
                }
                else
                    _first[i] ??= $"turn {turn}: {Cut(product[i])} / {Cut(original[i])}";
            }

            _turns++;
        }

        /// <summary>
        /// A missed turn fills every part's first difference that is still empty and counts the
        /// turn. Since held is not raised, it stops growing from this turn on.
        /// </summary>
        public void Missed(string why)
        {
            for (int i = 0; i < _first.Length; i++)
                _first[i] ??= why;
            _turns++;
        }

        /// <summary>
        /// The extra counter is reported under the name "seed".
        /// </summary>
        public InnReplayPart Result(string screen) => new(screen, _turns,
            [.. parts.Append("seed").Select((p, i) => new ScreenPartResult(p, _held[i], _equal[i], _first[i] ?? ""))]);

        /// <summary>
        /// Of a difference report: each side cut to four thousand characters.
        /// </summary>
        private static string Cut(string s) => s.Length <= 4000 ? s : s[..4000] + "...";
    }
}
