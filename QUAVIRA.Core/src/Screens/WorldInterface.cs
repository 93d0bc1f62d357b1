namespace QUAVIRA.Core.Screens;

/// <summary>One pick on the world screen: the command, its argument and the field it came from.</summary>
public readonly record struct WorldPick(WorldCommand Command, int Argument, int Field);

/// <summary>A hovered seating box: the member and whether the member may be taken.</summary>
public readonly record struct RosterPick(int Member, bool Selectable);

/// <summary>The world screen pick's consequences, run where the app's services are.</summary>
public interface IWorldInterfaceSeams
{
    /// <summary>A mode button the member may take: set the member's mode.</summary>
    void Mode(int member, int mode);

    /// <summary>A scroll button: turn the member's list by ±1.</summary>
    void ScrollList(int member, int step);

    /// <summary>A repeat button: pick the member's list.</summary>
    void PickList(int member, int list);

    /// <summary>The pick names an option button: set the member's option.</summary>
    void Option(int member, int value);

    /// <summary>The steered member changed.</summary>
    void Steer(int member);

    /// <summary>Clear the member's stored actions.</summary>
    void ClearActions(int member);

    /// <summary>A right click on a member's cell: the character book.</summary>
    void Sheet(int member, int book);

    /// <summary>A click on a stored answer: answer the talk routine pointing at it.</summary>
    void Answer(int member, int answer);

    /// <summary>A click on the up-right move arrow: tilt the camera.</summary>
    void TiltCamera(int member);

    /// <summary>A pick the member may not take: the refusal cue.</summary>
    void Refuse();

    /// <summary>The seating finished: move the member from a place to a place.</summary>
    void MoveMember(int from, int to) { }

    /// <summary>The safe mode's member pick.</summary>
    void RosterAction(int member, int target) { }

    /// <summary>Drop the held target.</summary>
    void ClearTarget() { }
}

/// <summary>
/// The world screen's input half: a pointer read each step resolved against the built layout -
/// the dialog drag and the party drag included - into the interface's own state changes and the
/// seams' actions. The press timers run a fixed fifth of a second; values are milliseconds.
/// </summary>
public sealed class WorldInterface
{
    public const int PressMs = 200;
    public const int UseMode = 17;
    public const int UseAllMode = 31;
    public const int ShopMode = 35;
    public const int TalkMode = 33;

    /// <summary>The option values in slot order.</summary>
    public static ReadOnlySpan<int> OptionValues => [20, 52, 50];

    /// <summary>
    /// Press timers for the three option slots, in the same order as OptionValues.
    /// </summary>
    private readonly int[] _optionPress = new int[3];

    private const int PanelLeft = 540;
    private const int PartyBoxWidth = 100;

    public MoveArrowPanel Arrows { get; init; } = new();

    /// <summary>One direction's pitch.</summary>
    public Func<int, float> Pitch { get; set; } = _ => 0;

    /// <summary>Whether one direction's key came down.</summary>
    public Func<int, bool> ArrowPressed { get; set; } = _ => false;

    public Func<bool> SafeModeOverride { get; set; } = () => false;
    public Func<bool> LookHolds { get; set; } = () => false;
    public DialogDrag Drag { get; } = new();

    // The step-through buttons and the list scroll buttons - both plain presses of PressMs.
    public int[] StepPress { get; } = new int[2];
    public int[] ScrollPress { get; } = new int[2];

    public ScreenLayout Layout { get; private set; } = ScreenLayout.Empty;

    public WorldInterface(IWorldParty party, int[] readyModes, int steered, IWorldInterfaceSeams seams, IWorldLayout layout, Sound.SoundCues? sounds = null)
    {
        _sounds = sounds;
        _party = party;
        _readyModes = readyModes;
        Steered = steered;
        _seams = seams;
        _layout = layout;
    }

    /// <summary>The party sheet's member drag.</summary>
    public PartyDrag PartyDrag { get; } = new();

    public int Steered { get; set; }
    public Sound.SoundCues? Sounds => _sounds;
    public IWorldParty Party => _party;
    public int ReadyMode(int member) => _readyModes[member];

    /// <summary>The index of the mode the steered member is ready for: 0 … 7, -1 a mode the
    /// buttons cannot show or no steered member.</summary>
    public int SelectedBall =>
        (uint) Steered < (uint) _readyModes.Length ? _readyModes[Steered] switch
        {
            21 => 0,
            16 => 1,
            34 => 2,
            UseMode or UseAllMode or ShopMode => 3,
            TalkMode => 4,
            30 => 5,
            70 => 6,
            71 => 7,
            _ => -1
        } : -1;

    public int DialogSize { get; set; } // the dialog switch: 1 while the text dialog is dragged open

    /// <summary>Whose seating box the pointer holds, and whether the seat would be taken.</summary>
    public RosterPick? RosterHover { get; private set; }

    public int DialogScroll => Drag.Pixels;
    public bool OptionPressed(int slot) => _optionPress[slot] > 0;
    public IReadOnlyList<string>? Answers => _party.Answers(Steered);
    public WorldPick LastPick { get; private set; }
    public ScreenPointer LastPointer { get; private set; }

    /// <summary>Called right after the pick is recorded, inside the read.</summary>
    public Action? InputRead { get; set; }

    /// <summary>This frame's click landed clear of every field.</summary>
    public bool ViewClick { get; private set; }

    /// <summary>The pointer is away from the play view - or, in text dialog, off its pulled-down
    /// strip - this frame.</summary>
    public bool OffView { get; private set; }

    /// <summary>The talk overlay and the trap window, while set.</summary>
    public TalkRequest? Talk { get; set; }

    public TrapRequest? Trap { get; set; }
    internal IWorldInterfaceSeams Seams => _seams;

    public void Turn(ScreenPointer pointer, int elapsedMs, IReadOnlyList<byte>? keys = null)
    {
        // Cleared first, so a hover never survives a frame in which the trap, a drag or the talk
        // overlay takes the turn.
        RosterHover = null;
        TrapRequest? trap = Trap;
        // While the trap window is open it gets the whole turn. No press timer counts down and no
        // pick is read.
        if (trap is { Open: true })
        {
            ViewClick = false;
            trap.Turn(pointer, elapsedMs);
            return;
        }

        LoopTurn(pointer, elapsedMs, keys);
    }

    private void LoopTurn(ScreenPointer pointer, int elapsedMs, IReadOnlyList<byte>? keys)
    {
        // A running party or dialog drag takes the turn ahead of the talk overlay and the pick.
        if (HeldTurn(pointer, elapsedMs))
        {
            return;
        }

        // While the talk overlay is open, or the steered member is in talk mode, the turn belongs
        // to the overlay.
        TalkRequest? talk = Talk;
        // This indexes _readyModes directly, so Steered must be a valid member here.
        if (talk != null && (talk.Open || _readyModes[Steered] == TalkMode))
        {
            ViewClick = false;
            talk.Turn(pointer, elapsedMs, keys ?? []);
            return;
        }

        WorldPick pick = ReadPointer(pointer, elapsedMs);
        RosterHover = Roster(pick);
        // A view click is a click that lands on no field; field 0 means no field.
        ViewClick = pick.Field == 0 && pointer.Clicked;
        if (pick.Field == 0)
        {
            return;
        }

        bool clicked = pointer.Clicked;
        // Only MoveArrow, Mode, Member and DialogSkull act without a click, and each checks the
        // button itself. Commands not listed do nothing.
        switch (pick.Command)
        {
            case WorldCommand.MoveArrow:
                Arrow(pick.Argument, clicked);
                return;
            case WorldCommand.Mode:
                ModeClick(pick, clicked);
                return;
            case WorldCommand.StepMember when clicked:
                _sounds?.Play(42);
                // Argument 0 is previous and any other value is next. It also indexes the two-slot
                // StepPress.
                StepPress[pick.Argument] = PressMs;
                // Step returns the same member when nobody can be stepped to, and in that case
                // Steer is not sent.
                int next = Step(Steered, pick.Argument != 0);
                if (next != Steered)
                {
                    SteerTo(next);
                }

                return;
            case WorldCommand.Scroll when clicked:
                _sounds?.Play(26);
                ScrollPress[pick.Argument] = PressMs;
                _seams.ScrollList(Steered, pick.Argument != 0 ? 1 : -1);
                return;
            case WorldCommand.Repeat when clicked:
                _sounds?.Play(26);
                _seams.PickList(Steered, pick.Argument);
                return;
            case WorldCommand.Option when clicked:
                PressOption(pick.Argument);
                _seams.Option(Steered, pick.Argument);
                return;
            case WorldCommand.DragMember when clicked:
                PartyDrag.Begin(pick.Argument, pointer.Y);
                return;
            case WorldCommand.Member:
                Member(pointer, pick.Argument);
                return;
            // An answer counts only while the steered member has an answer list.
            case WorldCommand.Answer when clicked && Answers != null:
                _seams.Answer(Steered, pick.Argument);
                return;
            case WorldCommand.DialogSkull:
                BeginDialogDrag(pointer);
                return;
        }
    }

    /// <summary>Counts the press timers down, rebuilds the layout and reads this frame's pick.</summary>
    internal WorldPick ReadPointer(ScreenPointer pointer, int elapsedMs)
    {
        // Timers count down before the layout is built, so a press that runs out this frame
        // already draws released.
        CountDown(_optionPress, elapsedMs);
        // With the text dialog open, rows from 289 down count as off view even inside the view.
        OffView = !_layout.InView(pointer) || DialogSize == 1 && !(pointer.Y < 289);
        CountDown(StepPress, elapsedMs);
        CountDown(ScrollPress, elapsedMs);
        Layout = _layout.Build(this);
        WorldPick pick = _layout.Pick(pointer);
        // These arrows drop the held target and become an empty pick with field 0. A click on one
        // therefore counts as a view click.
        if (pick.Command == WorldCommand.MoveArrow && pick.Argument < 6)
        {
            _seams.ClearTarget();
            pick = default; // these arrows pick nothing
        }

        LastPick = pick;
        LastPointer = pointer;
        // By the time the callback runs, LastPick and LastPointer already hold this frame's
        // values.
        InputRead?.Invoke();
        return pick;
    }

    /// <summary>Build the layout at the current state, without reading the pointer.</summary>
    public void Register()
    {
        Layout = _layout.Build(this);
    }

    internal void PressOption(int value)
    {
        _sounds?.Play(23);
        int slot = OptionSlot(value);
        // A value outside OptionValues still plays the cue, but no slot lights.
        if (slot >= 0)
        {
            _optionPress[slot] = PressMs;
        }
    }

    private void Arrow(int value, bool clicked)
    {
        _seams.ClearTarget();
        // Every arrow drops the target; only arrow 7 tilts the camera.
        if (clicked && value == 7)
        {
            _seams.TiltCamera(Steered);
        }
    }

    /// <summary>Whose seating box the pick names, with whether the member may be taken.</summary>
    private RosterPick? Roster(WorldPick pick)
    {
        // There is no hover while look holds, and none for commands other than the two seat
        // commands.
        if (LookHolds() || pick.Command is not (WorldCommand.DragMember or WorldCommand.Member))
        {
            return null;
        }

        if (pick.Argument >= _party.Count)
        {
            return null;
        }

        int member = _party.Member(pick.Argument);
        // With the safe mode override on, no one is selectable. Otherwise the steered member
        // always is, and others only when they have no refusal.
        return new RosterPick(member, !SafeModeOverride() && (member == Steered || _party.SelectRefusal(member) == 0));
    }

    private void Member(ScreenPointer pointer, int place)
    {
        int member = _party.Member(place);

        // The left button steers him - or, through the safe mode, hands him to the roster action.
        // The right button steers him and opens his sheet.
        int seat = 0; // bit 0: steer, bit 1: book
        // In safe mode a left click skips steering entirely: the roster action gets the steered
        // member and the picked one.
        if (pointer.Clicked && SafeModeOverride())
        {
            _seams.RosterAction(Steered, member);
            return;
        }

        if (pointer.Clicked)
        {
            // A left click on the steered member clears his actions with a cue and goes no
            // further.
            if (member == Steered)
            {
                _sounds?.Play(43);
                _seams.ClearActions(member);
            }
            else if (Selectable(member))
            {
                seat = 1;
            }
        }
        else if (pointer.RightClicked)
        {
            // A right click must pass Selectable even for the steered member.
            seat = Selectable(member) ? 3 : 0;
        }

        if (seat == 0)
        {
            return;
        }

        // Actions are cleared before steering; SteerTo is skipped when the member is already
        // steered.
        _seams.ClearActions(member);
        if (member != Steered)
        {
            SteerTo(member);
        }

        if ((seat & 2) != 0)
        {
            // By now Steered is the picked member, so the sheet opens for him.
            _seams.Sheet(Steered, 2);
        }
    }

    internal bool Selectable(int member)
    {
        // A refusal plays the refusal cue as a side effect, so call this once per pick.
        if (_party.SelectRefusal(member) == 0)
        {
            return true;
        }

        _seams.Refuse();
        return false;
    }

    internal void SteerTo(int member)
    {
        Steered = member;
        _seams.Steer(member);
    }

    /// <summary>The quick buttons' step: the next (or previous) party member in ring order that can
    /// be stepped to, or the member himself when none can.</summary>
    public int Step(int member, bool next)
    {
        // The party must be non-empty, or the modulo below throws.
        int count = _party.Count;
        // Which ring position holds him.
        int position = 0;
        // When the member is absent, position ends at count.
        while (position < count && _party.Member(position) != member)
        {
            position++;
        }

        int candidate;
        // Walks at most one lap; if no one else can be stepped to, it stops back on the member
        // himself.
        do
        {
            // Going backward adds count first so position 0 wraps to count - 1; for example, with
            // count 4, 0 becomes 3.
            position = next ? (position + 1) % count : (count + position - 1) % count;
            candidate = _party.Member(position);
        } while (candidate != member && !_party.CanStepTo(candidate));

        return candidate;
    }

    /// <summary>The value's option slot, -1 off the range.</summary>
    private static int OptionSlot(int value) => OptionValues.IndexOf(value);

    private readonly QUAVIRA.Core.Sound.SoundCues? _sounds;

    private readonly IWorldParty _party;
    private readonly IWorldInterfaceSeams _seams;
    private readonly IWorldLayout _layout;
    private readonly int[] _readyModes;
    private static void CountDown(int[] timers, int elapsedMs)
    {
        for (int i = 0; i < timers.Length; i++)
        {
            // Timers clamp at 0. For example, 200 minus 150 leaves 50, and a further 150 leaves 0.
            timers[i] = timers[i] > elapsedMs ? timers[i] - elapsedMs : 0;
        }
    }

    /// <summary>A held click on the dialog skull: open the text dialog and start its drag.</summary>
    public void BeginDialogDrag(ScreenPointer pointer)
    {
        // Only a held click opens the dialog; a plain click does nothing.
        if (pointer.Clicked && pointer.Held)
        {
            DialogSize = 1;
            Drag.Begin(pointer.Y, false);
        }
    }

    private bool HeldTurn(ScreenPointer pointer, int elapsedMs)
    {
        if (!PartyDrag.Active && !Drag.Active)
        {
            return false;
        }

        ViewClick = false;
        // During a drag only the option timers run, while the step and scroll timers hold their
        // values.
        CountDown(_optionPress, elapsedMs);
        LastPointer = pointer;
        // When Move reports the drag over, the member is dropped. MoveMember is sent only when the
        // seat actually changed.
        if (PartyDrag.Active && !PartyDrag.Move(pointer))
        {
            int seat = PartyDrag.Drop(_party.Count);
            if (seat != PartyDrag.From)
            {
                _seams.MoveMember(PartyDrag.From, seat);
            }
        }
        else if (Drag.Active)
        {
            Drag.Move(pointer);
            // When the drag ends, the dialog closes.
            DialogSize = Drag.Active ? DialogSize : 0;
        }

        // Outlines are appended after the build, so they come last among the elements; they are
        // inert, so they take no pick.
        Layout = WithOutlines(_layout.Build(this));
        return true;
    }

    /// <summary>The dragged member's target square and their slide - outlined while they are held.</summary>
    private ScreenLayout WithOutlines(ScreenLayout built)
    {
        // Each box is 80 rows tall and PartyBoxWidth wide at PanelLeft; for example, box 2 spans
        // rows 160 to 239.
        ScreenElement Outline(WorldCommand command, int top) => new((int) command, 0,
            new ScreenArea(PanelLeft, top, PanelLeft + PartyBoxWidth - 1, top + 80 - 1), ScreenElementKind.Text) { Inert = true };

        return !PartyDrag.Active
            ? built
            : new ScreenLayout(
                [
                    ..built.Elements,
                    Outline(WorldCommand.DragTarget, PartyDrag.Box * 80),
                    Outline(WorldCommand.DragHolder, PartyDrag.Y),
                ]);
    }

    /// <summary>A mode button: the spell mode needs sorcery, and a transformed member takes no mode.</summary>
    private void ModeClick(WorldPick pick, bool clicked)
    {
        if (clicked)
        {
            bool allowed = pick.Argument != SpellBall || _party.HasSorcery(Steered);
            // A transformed member is refused whatever the sorcery check gave.
            if (_party.Transformed(Steered))
            {
                allowed = false;
            }

            if (allowed)
            {
                _sounds?.Play(23);
                _seams.Mode(Steered, pick.Argument);
            }
            else
            {
                _seams.Refuse();
            }
        }
    }

    private const int SpellBall = 1;
}
