using System.Globalization;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Runner.Replay;

/// <summary>
/// Plays a recording's screens from the town hub through the product's own user its —
/// <see cref="TownGame"/> drives them, so the keys, clocks and random draws are the town's —
/// and compares each screen to the recording, request by request. A request keeps the
/// recorder's words: the fields, the building state (the party's needs, drinks, hall gold and
/// fatigue), and the recorder's seed — the product's is wherever its own sequence had got to.
/// </summary>
public sealed class TownReplay
{
    // The recorder's hook numbers (RecordedScreens.cs).
    const int InnHook = 20, TavernHook = 21, YardHook = 22, YardBuyHook = 23;
    /// <summary>
    /// The range tests in Family, IsBuilding and IsBook depend on these numbers' order. Buildings
    /// run 21 through 55 with no gap and books run 3 through 7, so a new hook placed inside a range
    /// joins that family.
    /// </summary>
    const int HallHook = 24, BankHook = 25, BankWorkHook = 26, HubHook = 2, KeyHook = 14;
    const int FirstBookHook = 3, LastBookHook = 7, Question = 9, Warning = 10;
    const int TextHook = 12, ArmoryHook = 27, LastArmoryHook = 31, MageHook = 32, LastMageHook = 37;
    const int TempleHook = 38, LastTempleHook = 44, SpecialsHook = 45, PawnHook = 46, LastPawnHook = 50;
    const int DojoHook = 51, LastDojoHook = 55, JournalHook = 56, MapHook = 57;
    readonly IReadOnlyList<RecordedScreenTurn> _turns;
    readonly TownGame _town;
    readonly Dictionary<string, InnReplay.Comparison> _screens = [];
    RecordedScreenTurn? _line;
    int _reseeded, _hubSkipped;
    /// <summary>
    /// This is the screen the comparison is attached to. Hook compares it by reference, so each
    /// screen is hooked only once.
    /// </summary>
    object? _hooked;
    Action<RecordedScreenTurn>? _played;
    /// <summary>
    /// This starts empty, so a specials line seen before any building files under the family ""
    /// with the layout columns.
    /// </summary>
    string _family = "";

    TownReplay(IReadOnlyList<RecordedScreenTurn> turns, TownGame town)
    {
        _turns = turns;
        _town = town;
    }

    /// <summary>
    /// Plays the recording from the town hub through. The game opens there, on the line the
    /// recording opens on.
    /// </summary>
    public static TownReplayResult Run(
        IReadOnlyList<RecordedScreenTurn> turns, TownGame town, Action<RecordedScreenTurn>? played = null)
    {
        // A recording with no inn line gives -1 here, and the index on the lines below then
        // throws.
        int first = turns.ToList().FindIndex(t => t.Hook == InnHook);
        town.SpeechOff = town.OriginalLimits = true;
        RosterRules.ResetToInn(town.Roster);
        town.AdventureArchived = turns[first].Request("recall") == "1";
        town.OpenHub(0);
        town.OpenInn();
        var replay = new TownReplay(turns, town) { _played = played };
        // The seed is set after the hub and inn open, so draws made while opening cannot shift the
        // recorder's starting seed.
        town.Random.Reseed(Seed(turns[first]));
        replay.Play(first);
        List<InnReplayPart> parts = new();
        parts.AddRange(replay._screens.Select(s => s.Value.Result(s.Key)));
        return new TownReplayResult(
            [.. parts], replay._reseeded, replay._hubSkipped, town.Roster, town.Asked);
    }

    /// <summary>
    /// Plays a recording from the town hub up, from the hub on — for the recording that opens
    /// there and betrays save and restore. The town is already open on its first line, and is
    /// driven at the shell's loop cadence first, so the menu a recorded screen is drawn over is
    /// the one the game shows while it runs.
    /// </summary>
    public static TownReplayResult RunFromHub(IReadOnlyList<RecordedScreenTurn> turns, TownGame town)
    {
        // A recording with no hub line gives -1, and Seed(turns[first]) throws.
        int first = turns.ToList().FindIndex(t => t.Hook == HubHook);
        town.SpeechOff = town.OriginalLimits = true;
        var replay = new TownReplay(turns, town);
        town.Random.Reseed(Seed(turns[first]));
        // The cap is 20000 turns of 45 ms, which is 900,000 ms or fifteen minutes of game time. If
        // the guide is still up after that, play starts anyway.
        const int GuideTurnsAtMost = 20000;
        const uint GuideTurnMs = 45;
        for (int i = 0; town.Guide != null && i < GuideTurnsAtMost; i++)
            town.Turn(0, 0, QUAVIRA.HostApi.PointerButtons.None, GuideTurnMs, []);
        replay.Play(first);
        List<InnReplayPart> parts = new();
        parts.AddRange(replay._screens.Select(s => s.Value.Result(s.Key)));
        return new TownReplayResult(
            [.. parts], replay._reseeded, replay._hubSkipped, town.Roster, town.Asked);
    }

    /// <summary>The first hub line's seed.</summary>
    public static uint FirstHubSeed(IReadOnlyList<RecordedScreenTurn> turns) =>
        Seed(turns.First(t => t.Hook == HubHook));

    void Play(int first)
    {
        // The clicks the recorder put between its pumps. The product draws over them — from its
        // own positions, at its own times; what shows is what compares.
        List<byte> keys = [];
        for (int i = first; i < _turns.Count; i++)
        {
            var line = _turns[i];

            // A key of the request in hand — the recorder's click: the name list's newline, a
            // word sheet's blank-line ack, what a one-line request's acknowledge consumes. It
            // waits for the pump that hands what follows it.
            if (line.Hook == KeyHook)
                keys.Add((byte)line.Number("mouse"));
            else if (line.Hook != HubHook && line.Hook != TextHook && line.Hook != InnHook &&
                     line.Hook != Question && line.Hook != Warning &&
                     !IsBook(line.Hook) && !IsBuilding(line.Hook))
                // A line a built screen leaves the hub for or returns by, where the built
                // screen this game does not yet make sound of touches the hub first: the
                // built screen keeps no record the game reads, and that record is all the
                // turn-by-turn test compares, so the game folds the interval into the next
                // hub turn.
                _hubSkipped += line.Hook == HubHook ? 1 : 0;
            else
            {
                // A building's first line opens it again when the hub stands alone, as the
                // recorder's host did (see NoticeBuilding), or the game would answer the
                // recorder's line with the screen it left.
                if (line.Hook is TavernHook or YardHook or HallHook or ArmoryHook or MageHook
                        or TempleHook or PawnHook or DojoHook
                    && _town.Building == null && _town.Hub != null)
                    _town.OpenBuilding(line.Hook switch
                    {
                        TavernHook => GameStage.Tavern,
                        YardHook => GameStage.Shipyard,
                        ArmoryHook => GameStage.Armory,
                        MageHook => GameStage.MagicShop,
                        TempleHook => GameStage.Temple,
                        PawnHook => GameStage.PawnShop,
                        DojoHook => GameStage.Dojo,
                        _ => GameStage.TownHall,
                    });
                // _line must be set before the turn, because the InputRead callbacks read it.
                // Compare clears it, so a value still left afterwards means no screen read the
                // line.
                _line = line;
                // The sheet is taken before the turn, which may replace or close it.
                var sheetBefore = _town.Sheet?.Sheet.Current;
                // Hooking comes before Turn so the callback is in place when the turn reads input.
                Hook();
                _town.Turn(
                    (short)line.Pointer.X, (short)line.Pointer.Y, (QUAVIRA.HostApi.PointerButtons)line.Pointer.Buttons,
                    (uint)line.Number("ms"), keys);
                keys.Clear();
                _played?.Invoke(line);
                // The journal reads the sheet, not a request: what its pump left is its
                // fields, the word the screen holds — or, when it had left the game's sheet
                // for a request's, the empty book the request read.
                if (_line != null && sheetBefore != null && IsBook(line.Hook))
                    Compare("sheet", [InnReplay.Fields(sheetBefore.Layout), line.Values["fields"]]);
                if (_line != null)
                {
                    // Family also updates _family here, so a missed line moves the specials'
                    // family too.
                    Of(Family(line.Hook)).Missed(
                        $"turn {line.Turn}: hook {line.Hook} read by no screen of the product ({Open()})");
                    _line = null;
                }
            }
        }
    }

    // The request the product left open is the one the comparison reads — the screen
    // after the command the line carried. A station's screen asks the hub loop for the
    // host's attention, so the comparison is hooked to the open screen itself, and once
    // per request (the loop reads an open request once).
    void Hook()
    {
        // A request wins over a building, and a building wins over the inn.
        object? current = _town.Request ?? (object?)_town.Building ?? _town.Inn;
        if (ReferenceEquals(current, _hooked))
            return;
        _hooked = current;
        switch (current)
        {
            case ButtonRequest r:
                // Both request kinds log under "request", whatever the hook, and pass one value
                // per side.
                r.InputRead = () => Compare("request",
                    InnReplay.Places(r.Layout), InnReplay.Places(_line!.Values["fields"]));
                break;
            case TextRequest r:
                r.InputRead = () => Compare("request",
                    InnReplay.Places(r.Layout), InnReplay.Places(_line!.Values["fields"]));
                break;
            case TownBuilding b:
                // Six values go in: Compare treats the first three as the product's and the last
                // three as the recording's.
                b.InputRead = () => Compare(Family(_line!.Hook),
                    InnReplay.Fields(b.Layout), BuildingState(b), Talk(b),
                    _line!.Values["fields"], BuildingState(_line), Talk(_line));
                break;
            case Inn i:
                i.InputRead = () => Compare("inn",
                    InnReplay.InnState(i, _town.Roster), InnReplay.InnState(_line!));
                break;
        }
    }

    /// <summary>
    /// This is diagnostic text for a missed line. With no request open, the request name is empty.
    /// </summary>
    string Open()
    {
        string? words = _town.Request?.GetType().Name;
        return $"request {words}, sheet {_town.Sheet != null}, building {_town.Building != null}," +
            $" hub {_town.Hub != null}, inn {_town.Inn != null}";
    }

    // The family names a hook's comparison log — one per building, the product's own name
    // for it: a book's record write is read off the sheet, the specials carry the last
    // family's, and any other line is a request's. The family named is remembered.
    string Family(int hook) => _family = hook switch
    {
        InnHook => "inn",
        TavernHook => "tavern",
        YardHook or YardBuyHook => "shipyard",
        >= HallHook and <= BankWorkHook => "town hall",
        >= ArmoryHook and <= LastArmoryHook => "armory",
        >= MageHook and <= LastMageHook => "magic shop",
        >= TempleHook and <= LastTempleHook => "temple",
        SpecialsHook => _family,
        >= PawnHook and <= LastPawnHook => "pawn shop",
        >= DojoHook and <= LastDojoHook => "dojo",
        _ => IsBook(hook) ? "sheet" : "request",
    };

    /// <summary>
    /// A log is created on first use with its column names, in the order Compare passes values. The
    /// seed Compare appends is not among them.
    /// </summary>
    InnReplay.Comparison Of(string family) => _screens.TryGetValue(family, out var screen)
        ? screen
        : _screens[family] = new(family switch
        {
            // A building writes no record every line — what it does next is in its layout,
            // the party each house's own record is read from, and a screen that asked says
            // so, arrived by — in what different succession would tell apart.
            "tavern" or "armory" or "temple" or "shipyard" or "town hall" or
                "pawn shop" or "magic shop" or "dojo" =>
                ["layout", "state", "talk"],
            // An inn writes no record either, but what the party is in it and the keeper's
            // window are its layout.
            "inn" => ["state"],
            // A word screen or a book never changes it — what it does next is in its layout.
            _ => ["layout"],
        });

    /// <summary>
    /// _line is cleared first, so one line is logged once however many callbacks fire.
    /// </summary>
    void Compare(string family, params string[] productAndOriginal)
    {
        var line = _line!;
        _line = null;
        int split = productAndOriginal.Length / 2;
        // The seed is written as eight lowercase hex digits, so 0x1a2b becomes "00001a2b". The
        // recorded text must match that form to compare equal.
        string[] product = [.. productAndOriginal[..split], _town.Random.Seed.ToString("x8", CultureInfo.InvariantCulture)];
        string[] original = [.. productAndOriginal[split..], line.Values["seed"]];
        Of(family).Add(line.Turn, product, original);
        // A drifted seed is counted, then reset to the recorder's, so one drift does not spread to
        // every later line.
        if (_town.Random.Seed != Seed(line))
        {
            _reseeded++;
            _town.Random.Reseed(Seed(line));
        }
    }

    /// <summary>
    /// The text is hex without a "0x" prefix; anything else throws FormatException.
    /// </summary>
    static uint Seed(RecordedScreenTurn line) =>
        uint.Parse(line.Values["seed"], NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    // The building's word for its party's state: the steered member, the party's enter and
    // its walk, the dance state, the hall gold, the guild bit word and the party's records.
    string BuildingState(TownBuilding b)
    {
        var party = b.Party;
        // The steered slot must hold a record.
        var steered = party.Records[party.Steered]!;
        // Only filled slots among the six are listed, so both sides name only the hN keys they
        // carry.
        var origin = string.Join(" ", Enumerable.Range(0, 6)
            .Where(s => party.Records[s] != null)
            .Select(s => $"h{s}={InnReplay.Fnv(_town.Roster.RecordOf(party.Records[s]!))}"));
        int drinks = _town.Tavern?.DrinksServed ?? 0;
        // The key order and spacing must match the recording's BuildingState exactly, because the
        // two are compared as strings.
        return $"con={party.Steered} localn={party.Count} locali={string.Join(",", party.Order)} jump={b.Pending} " +
            $"jt={b.PendingLeft} block={b.Talk.Blocked} drinks={drinks} gold={steered.Gold} " +
            $"fat={steered.FatigueLimit},{steered.Fatigue} {origin}" + Shop(b);
    }

    static bool IsBuilding(int hook) => hook is >= TavernHook and <= LastDojoHook;

    /// <summary>
    /// "and" binds tighter than "or", so this is 3 through 7, plus 56 and 57.
    /// </summary>
    static bool IsBook(int hook) => hook is >= FirstBookHook and <= LastBookHook or JournalHook or MapHook;

    // The stock a shop offers and the players' words its pump leaves: the word, the party's
    // ship and hall gold, the offer the shop shows, the item a trade holds, and the stock
    // the service screens carry in their own lists.
    string Shop(TownBuilding b)
    {
        // The red wizard's writing keeps no screen — what it does is its play's moves,
        // compared where the players move.
        if (b.Rules.Screen == BuildingScreen.MageSpecials)
            return "";
        string own = $" ship={(b.Party.HasWarship ? 1 : 0)} bank={b.Steered.HallGold}";
        string stock = b.Rules.Screen switch
        {
            BuildingScreen.Tavern or BuildingScreen.Temple =>
                " stock=" + Rows(_town.Stock.List[_town.Town]),
            BuildingScreen.PawnShop or BuildingScreen.PawnTrade =>
                " stock=" + Rows(_town.Stock.List[3]),
            _ => "",
        };
        return own + stock + ShopSeven(b);
    }

    // The storeroom's screens and the seven-block — the building's word in the seven recorded
    // bytes, the seventy-byte block, and the lists the pump shows through.
    string ShopSeven(TownBuilding b)
    {
        var rules = b.Rules;
        // The PawnTrade arm must stay above the general ShopListScreen arm, or the general arm
        // would take it.
        string word = rules switch
        {
            ModeShop or GuildShop => " stock=" + Rows(_town.Stock.List[_town.Town]),
            ShopTradeScreen t => " stock=" + Rows(t.Items),
            ShopListScreen { Screen: BuildingScreen.PawnTrade } => " stock=" + Rows(_town.Stock.List[3]),
            ShopListScreen l => " stock=" + Rows(l.Mode == ShopMode.Buy ? _town.Stock.List[_town.Town] : _town.Stock.List[3]),
            EnchantScreen e => $" eitem={b.Steered.Items[e.Slot].Id} eslot={e.Slot} en={e.Offers.Count} etype={string.Join(",", e.Offers)}",
            GuildTrainingScreen t => $" trainn={t.Training.Offers.Count}",
            GuildRolesScreen r => $" roleok={string.Join(",", r.Training.Roles)}",
            RitesScreen r => $" rites={string.Join(",", r.Listed)} price={string.Join(",", r.Prices)}",
            _ => "",
        };
        if (!IsSeven(rules.Screen))
            return word;
        var steeredSeven = b.Steered;
        // One byte per rank, rank 0 lowest: ranks 1, 2, 0, 3 give 0x03000201, which is 50332161.
        return word + $" taken={(int)steeredSeven.TrainingsTaken} ranks={steeredSeven.GuildRanks[0] | steeredSeven.GuildRanks[1] << 8 | steeredSeven.GuildRanks[2] << 16 | steeredSeven.GuildRanks[3] << 24}";
    }

    /// <summary>
    /// The guilds' own screens, the four of each of the five guilds.
    /// </summary>
    static bool IsSeven(BuildingScreen screen) => screen
        is BuildingScreen.ArmoryGuild or BuildingScreen.ArmorySpecials or BuildingScreen.ArmoryRoles or BuildingScreen.ArmoryTraining
            or BuildingScreen.MageGuild or BuildingScreen.MageSpecials or BuildingScreen.MageRoles or BuildingScreen.MageTraining
            or BuildingScreen.TempleGuild or BuildingScreen.TempleSpecials or BuildingScreen.TempleRoles or BuildingScreen.TempleTraining
            or BuildingScreen.PawnGuild or BuildingScreen.PawnSpecials or BuildingScreen.PawnRoles or BuildingScreen.PawnTraining
            or BuildingScreen.DojoGuild or BuildingScreen.DojoSpecials or BuildingScreen.DojoRoles or BuildingScreen.DojoTraining;

    /// <summary>
    /// This always writes eight id:count pairs, so both arrays need at least eight entries.
    /// </summary>
    static string Rows(ShopList list) =>
        string.Join(",", Enumerable.Range(0, 8).Select(r => $"{list.Ids[r]}:{list.Counts[r]}"));

    // A recorded screen's shop words, as the recording's pump left them — the building's
    // stock, its list in its mode, the product's own offer, and the item its trade holds.
    static string Shop(RecordedScreenTurn line) => line.Hook switch
    {
        TavernHook => "",
        _ => $" ship={line.Request("ship")} bank={line.Request("bank")}" +
            (line.Request("stock") is { } stock ? $" stock={stock}" : "") + ShopSeven(line),
    };

    static string ShopSeven(RecordedScreenTurn line)
    {
        // The recording's own words for the item in hand, the teaching, the roles and the rites.
        string seven = "";
        if (line.Request("eitem") is { } eitem)
        {
            int en = int.Parse(line.Request("en"), CultureInfo.InvariantCulture);
            // A line carrying eitem must also carry en, or the parse throws. etype is cut to en
            // entries to match the product's offer list.
            seven += $" eitem={eitem} eslot={line.Request("eslot")} en={en} etype={string.Join(",", line.Request("etype").Split(',').Take(en))}";
        }
        if (line.Request("trainn") is { } trainn) seven += $" trainn={trainn}";
        if (line.Request("roleok") is { } roleok) seven += $" roleok={roleok}";
        if (line.Request("rites") is { } rites) seven += $" rites={rites} price={line.Request("price")}";
        // Hooks below the armory carry no taken or ranks words.
        return line.Hook is < ArmoryHook ? seven : seven + $" taken={line.Request("taken")} ranks={line.Request("ranks")}";
    }

    // Everything addressed from a building's window: the party matched steered member for
    // steered member (all steering, stores and dance, as the recorded word carries them).
    static string BuildingState(RecordedScreenTurn line)
    {
        // Only the first localn entries of the recorded list are compared.
        int n = int.Parse(line.Request("localn"), CultureInfo.InvariantCulture);
        string origin = string.Join(" ", Enumerable.Range(0, 6)
            .Where(s => line.Request($"h{s}") != null)
            .Select(s => $"h{s}={line.Request($"h{s}")}"));
        return $"con={line.Request("con")} localn={n} locali={string.Join(",", line.Request("locali").Split(',').Take(n))} jump={line.Request("jump")} " +
            $"jt={line.Request("jt")} block={line.Request("block")} drinks={line.Request("drinks")} " +
            $"gold={line.Request("gold")} fat={line.Request("fat")} {origin}" + Shop(line);
    }

    // The guildmaster's conversation, the product's words only: the asked name's reply, its
    // Jump and its continuation (the reply's verse when the spelling's first word is
    // missing, its index), and what waits to be asked.
    static string Talk(TownBuilding b)
    {
        var reply = b.Talk.Replies[b.Party.Steered];
        return reply != null
            ? $"reply=1,{reply.Count},{reply.Resume},{reply.First} gmwait={b.Talk.Waiting.Count}"
            : $"reply=0,0,0,0 gmwait={b.Talk.Waiting.Count}";
    }

    // The recording's words: a reply field is the product's shape (it keeps only its
    // spelling over there), gmwait its count.
    static string Talk(RecordedScreenTurn line)
    {
        // A recorded reply that does not start with "0" needs five fields. The second is dropped,
        // so "1,7,3,0,2" becomes "1,3,0,2".
        var reply = line.Request("reply").Split(',');
        return "reply=" + (reply[0] == "0" ? "0,0,0,0" : $"1,{reply[2]},{reply[3]},{reply[4]}") +
            " gmwait=" + line.Request("gmwait");
    }
}
