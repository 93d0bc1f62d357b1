using QUAVIRA.Core.Composition;

namespace QUAVIRA.Core.Screens;

/// <summary>The talk window: Return confirms the typed word or selected keyword line,
/// Escape cancels, Backspace removes the last letter, up to 80 letters build a word;
/// the pointer picks keywords, answers, options, members and modes.</summary>
public sealed class TalkRequest
{
    /// <summary>The most letters a typed word holds.</summary>
    public const int MostTyped = 80;

    private const byte Enter = 13, Backspace = 8, Escape = 27;

    /// <summary>Panel modes that end the window.</summary>
    private const int InspectMode = 36, ShopMode = 35;

    /// <summary>Hot modes: talk, spell, and none.</summary>
    private const int TalkBall = 4, SpellBall = 1, NoMode = -1;

    private WorldInterface _ui;
    private MemberLexicon _lexicon;
    private PartyControls _controls;
    private bool[] _panelDirty;
    private ITalkSeams _seams;

    private int _member = -1, _option = -1, _jump = -1, _select = 0;
    private bool _done;

    public TalkRequest(WorldInterface ui, MemberLexicon lexicon, PartyControls controls,
        bool[] panelDirty, ITalkSeams seams)
    {
        _ui = ui;
        _lexicon = lexicon;
        _controls = controls;
        _panelDirty = panelDirty;
        _seams = seams;
    }

    public bool Open { get; private set; }

    /// <summary>The keywords, selections and typed word the window works on.</summary>
    public MemberLexicon Lexicon => _lexicon;

    /// <summary>The window's visible keyword lines, in show order.</summary>
    public IReadOnlyList<int> Lines { get; private set; } = Array.Empty<int>();

    /// <summary>The field of the line the pointer is over this turn, 0 when none.</summary>
    public int HiLite { get; private set; }
    public int LastHiLite { get; private set; }

    public int HotMode { get; private set; } = NoMode;

    /// <summary>One turn of the window for the steered member, until it is closed.</summary>
    public void Turn(ScreenPointer pointer, int elapsedMs, IReadOnlyList<byte> keys)
    {
        // The first turn after the window closed opens it again and resets its state.
        if (!Open) Start();
        int p = _member;
        // HiLite stays 0 unless PickLine sets it this turn.
        HiLite = 0;                 // reset before the pick
        // An inspect or shop panel mode ends the window.
        if (_controls.Modes[p] is InspectMode or ShopMode) Stop();
        // A pending clear is turned into a one-turn refresh.
        if (_controls.PanelClear != 0)
        {
            _controls.PanelClear = 0;
            _controls.PanelRefresh = 1;
            HiLite = 0;
        }
        // Keys come before the pointer, and those after the window is done are dropped.
        Type(p, keys);
        // Pending answers replace the keyword lines.
        Lines = _ui.Answers is not null ? Array.Empty<int>() : _lexicon.Lines(p);

        var pick = _ui.ReadPointer(pointer, elapsedMs);
        Carry(p, pick, pointer);
        // A highlight change asks for a refresh only when none is pending, so a larger pending
        // count is kept.
        if (HiLite != LastHiLite)
        {
            LastHiLite = HiLite;
            if (_controls.PanelRefresh == 0) _controls.PanelRefresh = 1;
        }
        // A taken hot mode ends the window; End switches the member to it.
        if (HotMode != NoMode) Stop();
        // The refresh count drops by one per turn: the 2 set by an answer is still 1 on the next
        // turn.
        if (_controls.PanelRefresh > 0) _controls.PanelRefresh--;
        if (_done) End(p);
    }

    private void Start()
    {
        Open = true;
        // The member is fixed while the window stays open; Stop clears this member's selection
        // even if the steered member changes.
        _member = _ui.Steered;
        _option = _jump = -1;
        _select = 0;
        _done = false;
        _lexicon.Selected[_member] = -1;
    }

    /// <summary>The keys of this turn: Return either says the typed word or selected
    /// line or, with nothing typed and no selection, ends the window; keys after the
    /// window ended are ignored.</summary>
    private void Type(int p, IReadOnlyList<byte> keys)
    {
        var word = _lexicon.Typed;
        foreach (byte key in keys)
        {
            if (_done) return;
            switch (key)
            {
                case Enter:
                    // Return with nothing typed and nothing selected ends the window instead of
                    // speaking.
                    if (word.Count == 0 && _lexicon.Selected[p] == -1) _done = true;
                    else _seams.Say(p);
                    break;
                case Backspace:
                    // Backspace drops the selection even when no letter is left to remove.
                    _lexicon.Selected[p] = -1;
                    if (word.Count > 0) word.RemoveAt(word.Count - 1);
                    break;
                case Escape:
                    Stop();
                    break;
                default:
                    // Key 0 is ignored, and letters beyond 80 are dropped.
                    if (key != 0 && word.Count < MostTyped)
                    {
                        _lexicon.Selected[p] = -1;
                        word.Add(key);
                    }
                    break;
            }
        }
    }

    /// <summary>The pointer's pick of this turn; most commands act only on a click.</summary>
    private void Carry(int p, WorldPick pick, ScreenPointer pointer)
    {
        bool clicked = pointer.Clicked;
        if (pick.Field == 0)
        {
            if (clicked)
            {
                _seams.ClickView(p);
                // Clicking the view while inspecting ends the window.
                if (_controls.Modes[p] == InspectMode) Stop();
            }
            return;
        }
        switch (pick.Command)
        {
            case WorldCommand.MoveArrow:
                // Only arrow 7 acts here, by tilting the camera.
                if (clicked && pick.Argument == 7) _ui.Seams.TiltCamera(p);
                break;
            case WorldCommand.Mode:
                if (clicked && _seams.CanAct(p))
                {
                    // Argument 1 is the spell mode, which needs sorcery.
                    if (pick.Argument != 1 || _ui.Party.HasSorcery(p))
                    {
                        _ui.Sounds?.Play(23);
                        // Choosing talk mode keeps the window open, since NoMode does not end it.
                        HotMode = pick.Argument == TalkBall ? NoMode : pick.Argument;
                    }
                    else _ui.Seams.Refuse();             // no spells to pick from
                }
                break;
            case WorldCommand.Member:
                Member(p, _ui.Party.Member(pick.Argument), pointer);
                break;
            case WorldCommand.StepMember:
                if (clicked)
                {
                    _ui.Sounds?.Play(42);
                    _ui.StepPress[pick.Argument] = 200;
                    int next = _ui.Step(p, pick.Argument != 0);
                    // Stepping back to the same member does nothing; Jump with select 0 never
                    // opens the sheet.
                    if (next != p) Jump(next, 0);
                }
                break;
            case WorldCommand.Option:
                if (clicked)
                {
                    _done = true;
                    // The option is run by End, after the window has closed.
                    _option = pick.Argument;
                    _ui.PressOption(pick.Argument);
                }
                break;
            case WorldCommand.Scroll:
                if (clicked)
                {
                    _ui.Sounds?.Play(26);
                    _ui.ScrollPress[pick.Argument] = 200;
                    // Argument 0 scrolls back; moving the lines clears the highlight.
                    if (_lexicon.Advance(p, pick.Argument == 0 ? -1 : 1)) HiLite = 0;
                }
                break;
            case WorldCommand.Answer:
            case WorldCommand.Keyword:
                PickLine(pick, clicked);
                break;
            case WorldCommand.DialogSkull:
                // Dragging starts on hover or press; it needs no click.
                _ui.BeginDialogDrag(pointer);
                break;
            // Nothing on this screen answers the rest.
        }
    }

    /// <summary>A member field: click the steered member to clear her actions, click
    /// another to move the window over, right-click moves it too with the sheet.</summary>
    private void Member(int p, int member, ScreenPointer pointer)
    {
        int select = 0;
        if (pointer.Clicked)
        {
            // Select 1 marks a click and 3 a right-click; End opens the sheet only for bit 2.
            if (member == p) { _ui.Sounds?.Play(43); _ui.Seams.ClearActions(p); }
            else select = _ui.Selectable(member) ? 1 : 0;
        }
        else if (pointer.RightClicked)
        {
            select = _ui.Selectable(member) ? 3 : 0;
        }
        if (select != 0) Jump(member, select);
    }

    private void Jump(int member, int select)
    {
        _jump = member;
        _select = select;
        Stop();
    }

    private void PickLine(WorldPick pick, bool clicked)
    {
        int p = _ui.Steered;
        HiLite = pick.Field;
        if (!clicked) return;
        if (pick.Command == WorldCommand.Answer)
        {
            // An answer goes to the world, not to the keyword selection or typed word.
            _lexicon.Typed.Clear();
            _ui.Seams.Answer(p, pick.Argument);
            _lexicon.Selected[p] = -1;
            // A refresh count of 2 lasts past this turn's countdown.
            _controls.PanelRefresh = 2;
            _lexicon.Typed.Clear();
        }
        else
        {
            _lexicon.Selected[p] = pick.Argument;
            _lexicon.Typed.Clear();
            // The keyword's key is marked for the member.
            _lexicon.Mark(p, MemberLexicon.KeyOf(pick.Argument));
        }
    }

    /// <summary>The window closes: selection and typed word are cleared.</summary>
    private void Stop()
    {
        _lexicon.Selected[_member] = -1;
        _lexicon.Typed.Clear();
        _done = true;
    }

    /// <summary>The window went: give the member back her kept panel mode unless an
    /// inspect/shop mode or a taken hot mode replaces it, then run the picked option and
    /// move to the member jumped to.</summary>
    private void End(int p)
    {
        Open = false;
        bool restore = true;
        // Modes are checked again here, since a mode set this turn also ends the window.
        if (_controls.Modes[p] is InspectMode or ShopMode)
        {
            _lexicon.Selected[p] = -1;
            _lexicon.Typed.Clear();
            HotMode = NoMode;
            restore = false;
        }
        else if (HotMode != NoMode)
        {
            _lexicon.Selected[p] = -1;
            _lexicon.Typed.Clear();
            // The kept mode comes back only when the hot mode could not be taken.
            restore = !TakeHotMode();
        }
        if (restore)
        {
            _controls.GiveBackKeptMode(p);
            _panelDirty[p] = true;
        }
        if (_option != -1) _ui.Seams.Option(p, _option);
        if (_jump != -1)
        {
            // The member jumped to has her actions cleared before the window moves to her.
            _ui.Seams.ClearActions(_jump);
            if (_jump != _ui.Steered) _ui.SteerTo(_jump);
            // Only a right-click (select 3) opens the sheet of the member now steered.
            if ((_select & 2) != 0) _ui.Seams.Sheet(_ui.Steered, 2);
        }
    }

    /// <summary>Switch the steered member to the hot mode; false when she cannot take
    /// it.</summary>
    private bool TakeHotMode()
    {
        int ball = HotMode;
        // Cleared before the check, so the hot mode is gone whether or not it is taken.
        HotMode = NoMode;
        if (!_seams.CanTakeMode(_ui.Steered)) return false;
        _ui.Seams.Mode(_ui.Steered, ball);
        return true;
    }
}
