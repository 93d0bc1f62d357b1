using System;
using System.Collections.Generic;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

public readonly record struct TownPick(TownCommand Command, int Argument, int Field);

/// <summary>What a town needs to know of the strength: its members, names, who
/// can lead, and the right of the ship at the Sea's Haven wharf. The reorder is
/// optional, so a model that cannot reorder is unchanged.</summary>
public interface ITownParty
{
    int Count { get; }
    int Member(int place);
    string Name(int member);
    bool CanLead(int member);
    bool HasWarship { get; }
    /// <summary>
    /// By default nothing moves, so a drop leaves the order as it was.
    /// </summary>
    void Move(int from, int to) { }
}

/// <summary>The bits of the party or the frame a town may not see for itself:
/// the sheet and the pool open and change the party, a thief's reach moves it
/// about, and the Exit Game question can only be asked by the street itself.</summary>
public interface ITownHubSeams
{
    void MemberSheet(int member);
    void PoolGold(int member);
    int StepMember(int member, bool next);
    bool Confirm(string question);
    /// <summary>
    /// By default the question is answered at once through Confirm; an implementation may answer
    /// later instead.
    /// </summary>
    void Ask(string question, Action<bool> answered) => answered(Confirm(question));
    void GameOptions(int member);
    void PartyToInn();
}

/// <summary>One of the three walking streets, wired into the screen machine
/// (TOWNHUB.EXE/WW8.EXE cs:1c7bh). It owns the street being walked, its shops,
/// the wharf and its way out, the portrait pool and the three command bars; the
/// application supplies the party, the sheet, the pool and the quit question.</summary>
public sealed class TownHub
{
    public const int Towns = 3;

    const int PressMs = 200;
    const int Options = 3;
    const int StepButtons = 2;
    const int Inn = 7;
    const int Port = 2;
    const int WharfGate = 1;
    const int NoSpot = -1;

    /// <summary>Shop number to the screen the game goes to, zero where nothing
    /// happens, looked up instead of a six-deep if/else the way the game's
    /// did it (cs:2BEB, one byte per shop). The inn is shop 7, the armory 3
    /// and the pawnshop 14; the others follow the building sounds' order
    /// (<see cref="Sound.InterfaceSounds"/>), which these three keep.</summary>
    static ReadOnlySpan<byte> ShopStage =>
        new byte[]
        {
            0, 0, 0,
            (byte)GameStage.Armory, (byte)GameStage.MagicShop, (byte)GameStage.Temple,
            0, (byte)GameStage.Inn, 0,
            0, (byte)GameStage.Tavern, 0,
            (byte)GameStage.TownHall, (byte)GameStage.Dojo, (byte)GameStage.PawnShop,
            (byte)GameStage.Shipyard,
        };

    readonly ITownParty _party;
    readonly ITownHubSeams _seams;
    readonly SoundCues? _sounds;
    readonly ITownHubLayout _layout;
    readonly TownHubTexts _texts;
    readonly int[] _optionPress = new int[Options];
    readonly int[] _stepPress = new int[StepButtons];
    readonly bool[] _arrowPressed = new bool[2];
    readonly string[] _lines = { "", "", "" };
    int _lastScrollCommand = -1;
    int _lastField;
    int _lastSpot = NoSpot;
    bool _overSpot;
    bool _restoreTitle;
    bool _clearInfo;
    bool _newOptions;

    public GameStage Stage { get; private set; } = GameStage.TownHub;
    public int Town { get; private set; }
    public TownView View { get; }

    /// <summary>Which gate the party last went for; where it sets down in the
    /// wilderness. (cs:1173h)</summary>
    public int SpokeEntry { get; private set; }

    /// <summary>Who has the pointer, a `TownHubPersonRect.Member`.</summary>
    public int Selected { get; private set; }

    /// <summary>1 or 2 while the matching arrow is held down, otherwise 0.</summary>
    public int ScrollCommand { get; private set; }
    public string Info { get; private set; } = "";
    public int PointerKind { get; private set; }
    public PartyDrag PartyDrag { get; } = new PartyDrag();
    public int Field => _lastField;
    public ScreenLayout Layout { get; private set; } = ScreenLayout.Empty;
    public IReadOnlyList<string> Lines => _lines;

    /// <summary>How many times the view has been drawn, a counter a deterministic
    /// run can fold into its frame hash the way <see cref="WW.Core.World.Frame.Transitions"/>
    /// is, so the arrow that draws itself is pinned.</summary>
    public int Redraws { get; private set; }
    public ITownParty Party => _party;

    public bool ArrowPressed(int arrow) => _arrowPressed[arrow];
    public bool OptionPressed(int option) => _optionPress[option] > 0;
    public bool StepPressed(int button) => _stepPress[button] > 0;

    public TownHub(int town, TownView view, ITownParty party, ITownHubSeams seams,
                   ITownHubLayout layout, TownHubTexts texts, SoundCues? sounds = null)
    {
        Town = town;
        View = view;
        _party = party;
        _seams = seams;
        _layout = layout;
        _texts = texts;
        _sounds = sounds;
        // An empty party starts with member 0 chosen.
        Selected = party.Count > 0 ? party.Member(0) : 0;
        view.Enter();
        Build();
        ShowTitle();
        // The first turn restores the title and clears the info unless the pointer is already on a
        // spot or a hint.
        _restoreTitle = true;
        _clearInfo = true;
    }

    /// <summary>A click on a portrait's handle starts dragging that member.</summary>
    void BeginDrag(ScreenPointer pointer, int place)
    {
        if (!pointer.Clicked) return;
        PartyDrag.Begin(place, pointer.Y);
        Build();
    }

    /// <summary>While a drag is on, the rest of the turn is skipped; releasing
    /// slips the held member into the place it is over.</summary>
    bool HeldTurn(ScreenPointer pointer)
    {
        if (!PartyDrag.Active) return false;
        if (PartyDrag.Move(pointer)) Build();
        else
        {
            int to = PartyDrag.Drop(_party.Count);
            // Dropping a member back on its own place makes no call.
            if (to != PartyDrag.From) _party.Move(PartyDrag.From, to);
            Build();
        }
        return true;
    }

    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        // A drag in progress takes the whole turn, so press timers, scrolling and hover hints
        // stand still until the member is dropped.
        if (HeldTurn(pointer)) return;
        // Pressed buttons count down in time.
        CountDown(_optionPress, elapsedMs, ref _newOptions);
        bool unused = false;
        CountDown(_stepPress, elapsedMs, ref unused);

        bool onSpot = false;
        bool hint = false;
        // The last spot survives only if the previous turn was over one. Leaving and coming back
        // to the same spot writes its hint and lines afresh.
        if (!_overSpot) _lastSpot = NoSpot;
        _overSpot = false;
        PointerKind = 0;

        TownPick pick = _layout.Pick(pointer);
        // Hints are written only on the turn the pointer enters a new field, so the previous field
        // is kept for the comparison.
        int lastField = _lastField;
        _lastField = pick.Field;

        // ScrollCommand still holds last turn's arrow here, because it is cleared and set again
        // only after View.Update. The view therefore scrolls one turn behind the press, and a
        // change of arrow forces a rebuild.
        bool redraw = ScrollCommand != _lastScrollCommand;
        _lastScrollCommand = ScrollCommand;
        redraw |= View.Update(_layout.InView(pointer), ScrollCommand,
                              _layout.SpotAt(pointer, Town, View.MapFrame), elapsedMs);
        // An arrow held scrolls on the next turn even though nothing else
        // changed, exactly as RedrawView is asked for every turn the mouse is
        // down on one (cs:7727).
        if (_newOptions || redraw)
        {
            Build();
            _newOptions = false;
            _restoreTitle = true;
            _clearInfo = true;
        }

        // Cleared every turn, so only an arrow still held sets them again, and letting go stops
        // the scroll on the next turn.
        _arrowPressed[0] = _arrowPressed[1] = false;
        ScrollCommand = 0;
        bool moved = lastField != pick.Field;
        switch (pick.Command)
        {
            case TownCommand.Scroll:
                // Only arrows 0 and 1 exist; ScrollCommand becomes 1 or 2, and 0 means no arrow.
                if (pointer.Held && pick.Argument is 0 or 1)
                {
                    _arrowPressed[pick.Argument] = true;
                    ScrollCommand = pick.Argument + 1;
                }
                break;
            case TownCommand.Member:
                hint = true;
                Member(pointer, pick.Argument, moved);
                break;
            case TownCommand.StepMember:
                // `Not MouseButton.KeyState[0]` — the click edge, not a hold.
                if (pointer.Clicked && _party.Count > 0)
                {
                    _sounds?.Play(42);
                    // The mask keeps the index within the two step buttons.
                    _stepPress[pick.Argument & 1] = PressMs;
                    Selected = _seams.StepMember(Selected, pick.Argument != 0);
                    Build();
                    _clearInfo = true;
                }
                break;
            case TownCommand.DragMember:
                BeginDrag(pointer, pick.Argument);
                break;
            case TownCommand.MemberSheet:
            case TownCommand.PoolGold:
            case TownCommand.GoToTown:
                hint = Ball(pointer, pick, moved, ref onSpot);
                break;
            case TownCommand.ExitGame:
            case TownCommand.GameOptions:
            case TownCommand.LoadGame:
                hint = true;
                Option(pointer, pick.Command, moved);
                break;
            case TownCommand.View:
                Pointed(pointer, ref onSpot, ref hint);
                break;
        }

        if (!onSpot && _restoreTitle)
        {
            ShowTitle();
            _restoreTitle = false;
        }
        if (!hint && _clearInfo)
        {
            Info = "";
            _clearInfo = false;
        }
    }

    /// <summary>
    /// Takes each running press down by the elapsed time. For example, 200 with 150 elapsed leaves
    /// 50, and a further 60 ends it at 0 and sets ended. Ended is only ever set here, never
    /// cleared; the caller resets it.
    /// </summary>
    static void CountDown(int[] press, int elapsedMs, ref bool ended)
    {
        for (int i = 0; i < press.Length; i++)
        {
            if (press[i] == 0) continue;
            if (press[i] > elapsedMs) press[i] -= elapsedMs;
            else { press[i] = 0; ended = true; }
        }
    }

    /// <summary>`Town_Draw`: the portrait the pointer last chose has to belong
    /// to a member who can lead (cs:788d). The game returns to the first member
    /// who can; with no able member the choice stays as it was.</summary>
    void Build()
    {
        // If the chosen member cannot lead or has left the party, the first member who can lead
        // takes the pointer. With none able, Selected keeps its value.
        if (_party.Count > 0 && !Leads(Selected))
            for (int i = 0; i < _party.Count; i++)
                if (_party.CanLead(_party.Member(i)))
                { Selected = _party.Member(i); break; }
        View.Draw();
        Redraws++;
        Layout = _layout.Build(this);
    }

    /// <summary>Rebuild the touch layout without drawing the view again, so a tap
    /// is read where it is drawn after the viewport has scaled.</summary>
    public void Relayout() => Layout = _layout.Build(this);

    /// <summary>True when the member is in the party and can lead (cs:d4d8).</summary>
    bool Leads(int member)
    {
        for (int i = 0; i < _party.Count; i++)
            if (_party.Member(i) == member) return _party.CanLead(member);
        return false;
    }

    void ShowTitle()
    {
        // A town number out of range shows an empty title instead of failing.
        _lines[0] = Town is >= 0 and < Towns ? _texts.TownCall[Town] : "";
        _lines[1] = "";
        _lines[2] = "";
    }

    /// <summary>A portrait: a click chooses the member, a right click opens the
    /// member's sheet (MemberRightClickEvent, cs:c5ff).</summary>
    void Member(ScreenPointer pointer, int place, bool moved)
    {
        // An empty party has no member to pick.
        if (_party.Count <= 0) return;
        int member = _party.Member(place);
        if (pointer.Clicked)
        {
            _sounds?.Play(43);
            Selected = member;
            Build();
        }
        else if (pointer.RightClicked)
        {
            // The click's sound plays only when the member changes.
            if (member != Selected) _sounds?.Play(43);
            Selected = member;
            // Clears the hint before the sheet opens, so it is not shown over the sheet.
            Info = "";
            _seams.MemberSheet(Selected);
            Build();
        }
        if (moved)
        {
            Info = TownHubTexts.With(_texts.SelectFormat, _party.Name(member));
            _clearInfo = true;
        }
    }

    /// <summary>The three command bars at the base of the town: the player picks
    /// a town, reads a member's sheet, or pools the gold
    /// (TownHubExitEvents, cs:a875h).</summary>
    bool Ball(ScreenPointer pointer, TownPick pick, bool moved, ref bool onSpot)
    {
        if (pointer.Clicked)
        {
            _sounds?.Play(23);
            switch (pick.Command)
            {
                case TownCommand.GoToTown:
                    // Picking the town already shown does nothing and skips the rebuild.
                    if (pick.Argument != Town) { Town = pick.Argument; Build(); }
                    break;
                case TownCommand.MemberSheet:
                    if (_party.Count > 0)
                    {
                        Info = "";
                        _seams.MemberSheet(Selected);
                        Build();
                    }
                    break;
                case TownCommand.PoolGold:
                    // No rebuild here; the pool changes gold, not the portraits.
                    if (_party.Count > 0) _seams.PoolGold(Selected);
                    break;
            }
            // A click ends the hover, so the hint is cleared and the title restored at the end of
            // this turn.
            onSpot = false;
            _clearInfo = true;
            _restoreTitle = true;
            return false;
        }
        if (moved)
        {
            Info = pick.Command switch
            {
                TownCommand.MemberSheet => _texts.ReviewHint,
                TownCommand.GoToTown => pick.Argument == Town ? _texts.TownCall[pick.Argument]
                    : TownHubTexts.With(_texts.GoToFormat, _texts.TownCall[pick.Argument]),
                _ => TownHubTexts.With(_texts.PoolFormat, _party.Name(Selected)),
            };
            _clearInfo = true;
        }
        return true;
    }

    /// <summary>
    /// Yes sends the party to the inn before leaving for the main menu. Either answer rebuilds the
    /// screen.
    /// </summary>
    void Quit(bool yes)
    {
        if (yes)
        {
            _seams.PartyToInn();
            Stage = GameStage.MainMenu;
        }
        Build();
    }

    /// <summary>The three buttons in the corner: exit the game, its options, the
    /// saved-game picker (cs:78cdh; DDRAW.PAS:2834).</summary>
    void Option(ScreenPointer pointer, TownCommand command, bool moved)
    {
        // Index into _optionPress: exit 0, options 1, load 2.
        int button = command switch
        {
            TownCommand.ExitGame => 0,
            TownCommand.GameOptions => 1,
            _ => 2,
        };
        if (pointer.Clicked)
        {
            _sounds?.Play(23);
            _optionPress[button] = PressMs;
            // Forces a rebuild next turn. When the press runs out, CountDown sets this again so
            // the button is drawn released.
            _newOptions = true;
            switch (command)
            {
                case TownCommand.ExitGame:
                    // The answer may come back later than this call, so Stage changes only when
                    // Quit runs.
                    _seams.Ask(_texts.QuitQuestion, Quit);
                    break;
                case TownCommand.LoadGame:
                    Stage = GameStage.LoadGame;
                    break;
                default:
                    _seams.GameOptions(Selected);
                    break;
            }
            Build();
        }
        else if (moved)
        {
            Info = command switch
            {
                TownCommand.ExitGame => _texts.ExitHint,
                TownCommand.LoadGame => _texts.LoadHint,
                _ => _texts.OptionsHint,
            };
            _clearInfo = true;
        }
    }

    /// <summary>What a spot in the view does: a shop opens its screen, a gate
    /// leads out into the wilderness (ActivityEvent/TownHubNowhereEvent, cs:b96fh).</summary>
    void Pointed(ScreenPointer pointer, ref bool onSpot, ref bool hint)
    {
        TownSpot spot = View.Spot;
        if (pointer.Clicked)
        {
            if (spot.Kind == TownSpotKind.Shop)
            {
                // Shop number 0 is no spot and gives no hint.
                onSpot = hint = spot.Number != 0;
                if (spot.Number > 0) PointerKind = 1;
                // Only the inn opens to an empty party; every other shop needs one.
                byte stage = spot.Number >= 0 && spot.Number < ShopStage.Length ? ShopStage[spot.Number] : (byte)0;
                // The inn opens to an empty party; any other shop needs at least one member.
                if (stage != 0 && (spot.Number == Inn || _party.Count > 0)) { Stage = (GameStage)stage; return; }
            }
            else if (spot.Kind == TownSpotKind.Gate)
            {
                // A shut wharf gate leaves the party in the town.
                onSpot = hint = true;
                // Set before the shut and empty-party checks, so it records the gate even when the
                // party stays in town.
                SpokeEntry = spot.Number;
                PointerKind = 1;
                // PointerKind 2 marks a refused spot; 1 marks one that can be used.
                if (Shut(spot)) { PointerKind = 2; return; }
                if (_party.Count > 0) Stage = GameStage.World;
            }
            return;
        }
        // With no party, hovering anything but the inn only asks for a party. Hovering the inn
        // falls through to the ordinary shop hint.
        if (_party.Count <= 0 && spot.Number != Inn) { NoParty(spot, ref hint); return; }
        if (spot.Kind == TownSpotKind.Shop && spot.Number > 0)
        {
            onSpot = hint = _overSpot = true;
            PointerKind = 1;
            if (spot.Number != _lastSpot)
            {
                _lastSpot = spot.Number;
                // spot.Number indexes ShopNames, so every positive shop number from the view must
                // have a name.
                string name = _texts.ShopNames[spot.Number];
                Info = TownHubTexts.With(_texts.EnterFormat, name);
                _lines[1] = name;
                _lines[2] = "";
            }
            _restoreTitle = _clearInfo = true;
        }
        else if (spot.Kind == TownSpotKind.Gate)
        {
            onSpot = hint = _overSpot = true;
            PointerKind = Shut(spot) ? 2 : 1;
            if (spot.Number != _lastSpot)
            {
                _lastSpot = spot.Number;
                Info = Shut(spot) ? _texts.NeedShip : _texts.StartHint;
                int line = (Town * 2 + spot.Number) * 2;
                _lines[1] = _texts.GateLines[line];
                _lines[2] = _texts.GateLines[line + 1];
            }
            _restoreTitle = _clearInfo = true;
        }
    }

    /// <summary>With no party, every shop but the inn and every gate only asks
    /// for a party to be assembled.</summary>
    void NoParty(TownSpot spot, ref bool hint)
    {
        // Only gates and shops with a positive number get the assemble hint; anything else leaves
        // the turn untouched.
        if (spot.Kind != TownSpotKind.Gate && !(spot.Kind == TownSpotKind.Shop && spot.Number > 0)) return;
        hint = _overSpot = true;
        PointerKind = 2;
        if (spot.Number != _lastSpot)
        {
            _lastSpot = spot.Number;
            Info = _texts.AssembleHint;
            _lines[1] = "";
            _lines[2] = "";
            // Stops the end of this turn from writing the title back over the blanked lines.
            _restoreTitle = false;
        }
        _clearInfo = true;
    }

    /// <summary>The wharf gate out is shut to a party without a warship (cs:c48bh).</summary>
    bool Shut(TownSpot gate) => Town == Port && gate.Number == WharfGate && !_party.HasWarship;
}
