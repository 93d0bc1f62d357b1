using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// <summary>One press of any control (Buildings.bas p250 BUTTONON): 200ms is six frames of the
/// original 30fps loop.</summary>
public sealed class TownBuilding : IBuildingSeams
{
    /// <summary>
    /// The same span serves twice: the delay before a parked operation runs, and how long a paged
    /// arrow or an answered guild item stays drawn pressed.
    /// </summary>
    public const int PressMs = 200;

    /// <summary>REVIEW (1)</summary>
    public const int Review = 37;

    /// <summary>POOL (1)</summary>
    public const int Pool = 68;
    /// <summary>
    /// Marks Pending as empty. An operation code equal to this value could never be parked.
    /// </summary>
    private const int None = -1;

    private readonly IBuildingLayout _layout;
    /// <summary>
    /// The top screen is the active rules. The constructor's rules sit at the bottom, where
    /// FirstScreen reads them.
    /// </summary>
    private readonly Stack<IBuildingRules> _screens = new();
    /// <summary>
    /// Reset at the start of each Turn. Opening any screen during the turn makes Turn skip its
    /// usual talk turn.
    /// </summary>
    private bool _opened;
    /// <summary>
    /// Counts the screens closed during the current Turn; each one queues one extra talk turn.
    /// </summary>
    private int _closed;
    /// <summary>The transient face the last GameScreen turn built from the current rules. Shown()
    /// re-reads the stack for animation and never rebuilds, so the front's input clocks read this
    /// cached copy between turns, exactly as townwingui.bmp and the buttons on it haunt the
    /// original screen between frames.</summary>
    private ScreenLayout _built = ScreenLayout.Empty;

    private readonly ITownBuildingSeams _seams;
    private readonly QUAVIRA.Core.Sound.SoundCues? _sounds;

    /// <summary>A control's pressed ring running after the press went home: an arrow that paged,
    /// or an item answered on a guild screen. The clock's presence is the marker, and exactly one
    /// control was clicked the frame it began.</summary>
    private (BuildingCommand Command, int Argument, int Left)? _press;

    /// <summary>The item the open screen answered with this turn: ClickItem's reader wants to hear
    /// that an item was picked, Done or not, where the call sites that press must not drown in
    /// queries no SOUND write is queued to hear. A strength demand is the press that is heard.</summary>
    private bool _itemDone;

    /// <param name="talk">Where the answers look up their open: in the tale at the namesake's
    /// mark, in the random book off the kind, on Meah by location alone. A seam call, so the
    /// hall's book (legend.bas p711) drops in by handing that seam on.</param>
    /// <param name="layout">The seam the rules screen's face is drawn through: the live shell for
    /// the front-end report and NewMayor (the classic GFX draw), a collecting one for a headless
    /// test (the Turn makes its own ScreenLayout field, CacheLayout's record at run).</param>
    public TownBuilding(TownParty party, Inventory inventory,
        Func<IBuildingSeams, BuildingTalk> talk, IBuildingRules rules,
        IBuildingLayout layout, ITownBuildingSeams seams, QUAVIRA.Core.Sound.SoundCues? sounds = null)
    {
        _sounds = sounds;
        Party = party;
        Inventory = inventory;
        _screens.Push(rules);
        _layout = layout;
        _seams = seams;
        // The factory receives this building before construction ends, so Party, Inventory, the
        // first screen and the seams are set before it runs.
        Talk = talk(this);
        Talk.Greet(Party.Steered);
    }

    public TownParty Party { get; }
    public Inventory Inventory { get; }
    public BuildingTalk Talk { get; }

    /// <summary>Clock left on the pending operation: the original pauses PressMs between the
    /// button going down and the operation's first frame (BUTTONON parks a BUTTONOFF in ACTION).</summary>
    public int PendingLeft { get; private set; }

    /// <summary>The next frame leaves the building for the town square. Set once, never reset: the
    /// original's BLDG.Exit = 1 hands the loop back to TOWN, which builds its door list again.</summary>
    public bool Left { get; private set; }

    /// <summary>An answer that opens another screen relaunches that screen after it returns
    /// (Buildings.bas p249): the original's frame loop drops mouse input while the nested loop
    /// runs. The building's own clocks still run. Cleared when the screen closes.</summary>
    public bool Busy { get; private set; }

    /// <summary>The face the next GameScreen turn builds, the original screen's room as its state
    /// settled that frame (ButtonRects reads ST_BUILDING's page and the selection): the dialog
    /// skull's position in dialogskull mode, CharacterButtons' selection highlight for the whole
    /// party, and the pressed ring over a control held past its release for PressMs (BUTTONON). A
    /// dialog turn only moves; every pointer click and answer that turn goes home. The original
    /// repaints only the top window under the dialog (page_11.htm), the buttons and release marks
    /// under GFX_070-073 this writes into this record. Empty before the first turn: the face
    /// nothing has read yet.</summary>
    public ScreenLayout Layout
    {
        // Each read decorates the stored face for a running drag or press ring. Pressing looks
        // fields up in _built, so its lookup never sees those decorations.
        get => Shown(_built);
        private set => _built = value;
    }

    /// <summary>The original's ButtonPress[8] for the current pointer position: CheckMouse's
    /// result at the mouse position (CheckMouse faults outside the 1024x768 rectangle; this
    /// records NoField there and the seam, like NoButtons, skips the read), read every frame at
    /// Window..Timer (Buildings.bas p477). The jump reader asks it for field 6. Full-field: the
    /// field's 26-pixel dead band around the skull is the dialog's seam
    /// (TownDialogTests.Jumpreader_is_full_field_with_the_skull_tabbed_up).</summary>
    public int LastField { get; private set; }

    /// <summary>Asked at the original's first member-button read of a pointer-clicking turn,
    /// before CheckMouse runs (Screens-1.md group 2, Buildings.bas p477): the jump reader taking
    /// its miss-halt check out of the wind. A click always clicks a control, so taking the
    /// reader first is the same read order: null keeps the standalone Build calendar.
    /// <see cref="LastField"/> is read after this returns, the value a non-jump seam stores too.</summary>
    public Action? InputRead { get; set; }

    public PartyMember Steered => Party.Records[Party.Steered];
    public IBuildingRules Rules => _screens.Peek();

    /// <summary>The screen bottom on duty, for the pages' exit buttons (Screens-1.md group 14):
    /// the bottom of the stack, whichever screen the party came in through (Buildings.bas p381,
    /// STM_PAGES18/19).</summary>
    public BuildingScreen FirstScreen => _screens.Last().Screen;
    public int Pending { get; private set; } = None;
    public int Page { get; private set; }
    public List<string> Asked { get; } = [];

    /// <summary>Asked GETOUT (item screens' divert at Buildings.bas p338), moved one page back
    /// while the screen stays open; the Escape reads use (townuse.cls p164, keyboard channels).</summary>
    public void PageBack() => Page = Page > 0 ? Page - 1 : 0;

    /// <summary>The round skull the tale's dialogskull mode gives the screen (ButtonRects,
    /// TownUseState.cls p105): the tab's high nibble and the current fish. TownDialog draws it and
    /// runs its drag.</summary>
    public DialogDrag Dialog { get; } = new();
    /// <summary>Opens a screen over the current one: page 0, nothing pending, the name line
    /// shown.</summary>
    public void OpenScreen(IBuildingRules screen)
    {
        // Pushed before the rest, so Rules already answers with the new screen. _opened then stops
        // this turn's base talk turn.
        _screens.Push(screen);
        _opened = true;
        DefaultLineShown = true;
        Page = 0;
        // Drops any parked operation, so the new screen never runs a code meant for the screen
        // beneath.
        Pending = None;
        PendingLeft = 0;
    }

    /// <summary>Asked BANKWAIT (legend.bas p535): the operation runs once PressMs has passed.</summary>
    public void Wait(int operation)
    {
        Pending = operation;
        PendingLeft = PressMs;
    }

    /// <summary>Asked NAMING (townuse.cls p181, legend.bas p900): stamp a name on a weapon or
    /// clothing.</summary>
    public void NameItem(InventoryItem item, string title) =>
        Open(closed => _seams.NameItem(item, title, closed));

    /// <summary>
    /// Unlike OpenScreen, this leaves Pending alone. Act, the usual caller, runs only after
    /// TurnBody has cleared it.
    /// </summary>
    public void CloseScreen()
    {
        _screens.Pop();
        _closed++;
        DefaultLineShown = true;
        Page = 0;
    }

    /// <summary>One frame of Buildings.bas BuildingProcedures at 30fps (TIMING_FRAME, p175-176):
    /// a running dialog's turn, then mouse reads that move the jump skull, carry the whole screen
    /// when there is one, press a ball or arrow that is on the screen (STM_TOWNWIN p320-323), or
    /// hand their code to the rules; a button held past the press runs its operation at its
    /// release (ButtonRect.Tick, rect.cls p353-358). elapsedMs for dialog speech, frames
    /// otherwise: one TIMING_FRAME is 33ms.</summary>
    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        // Speech keeps its timing even while a sub-screen is busy or the party is leaving.
        Talk.Hear(elapsedMs);
        if (Busy || Left) return;
        // Taken before TurnBody, so Pressing can tell whether an arrow actually moved the page.
        int pageBefore = Page;
        _opened = false;
        _closed = 0;
        // While the skull is being dragged, only the drag moves. No rules run and no clicks are
        // carried.
        if (Dialog.Active)
        {
            WipeInfoBar();
            Dialog.Move(pointer);
            // Move can end the drag, so the talk frame runs only if the drag survived.
            if (Dialog.Active) Talk.Frame(elapsedMs);
            Talk.QueueTurn(elapsedMs);
            return;
        }
        TurnBody(pointer, elapsedMs);
        // A click that just began a drag skips press bookkeeping and talk queueing for this turn.
        if (Dialog.Active) return;
        Pressing(pointer, pageBefore, elapsedMs);
        // Normally one talk turn per Turn. Opening a screen drops that one, and each close adds
        // one: an Act that closes one screen queues two, and one that opens a screen queues none.
        if (!_opened) Talk.QueueTurn(elapsedMs);
        for (int i = 0; i < _closed; i++) Talk.QueueTurn(elapsedMs);
    }

    /// <summary>The screen's share of one frame: checks the mouse, carries the screen, presses a
    /// control.</summary>
    private void TurnBody(ScreenPointer pointer, int elapsedMs)
    {
        if (Busy || Left) return;
        // The talk frame and AfterTalk run before the face is built, so the layout shows this
        // turn's answers.
        Talk.Frame(elapsedMs);
        Rules.AfterTalk(this);
        var shown = Talk.Answers(Party.Steered);
        var rules = Rules;
        var list = rules as IListScreen;
        Layout = _layout.Build(rules.Screen, Party.Count, rules.Balls(this), list?.Shown(Page), shown, (rules as IPortraitScreen)?.Portraits);
        // The field is stored before InputRead runs, so the reader and later code see the same
        // value.
        LastField = Layout.FieldAt(pointer.X, pointer.Y);
        var field = Layout.Field(LastField);
        InputRead?.Invoke();
        // A jump skull already waiting answers the click (Buildings.bas p752).
        bool jump = field?.Command == (int)BuildingCommand.DialogSkull;
        // A nonzero block discards the field: no click is carried and the info bar is not touched.
        if (Talk.CheckBlock(jump, Party.Steered, Talk.Queued, elapsedMs) != 0) field = null;
        ReadInfoBar(field);
        // While an operation is parked, clicks on the screen are not carried.
        if (Pending != None)
        {
            // With 200 left and 33ms frames, the clock reads 167, 134, 101, 68, 35 and 2. The
            // seventh frame runs the operation, because the elapsed time is no longer below what
            // is left.
            if (elapsedMs < PendingLeft) { PendingLeft -= elapsedMs; return; }
            int started = Pending;
            // Cleared before Act, so Act can park a new operation or open a screen without its
            // state being overwritten.
            Pending = None;
            PendingLeft = 0;
            rules.Act(this, started);
            return;
        }
        if (field is null) return;
        Carry(pointer, field, rules, list);
    }

    /// <summary>The info bar's line states (STM_TOWNWIN/WID_TOWNWIN area 83): the name line
    /// resting shown on the win whole screen (stmwintownwin.htm); it wipes to cream only on the
    /// productive jump read without a click (p328) and on an answer that stays on the screen
    /// (p332).</summary>
    private void ReadInfoBar(ScreenElement? field)
    {
        // Only these commands restore the name line. Every other field leaves it as it was.
        switch (field?.Command)
        {
            case (int)BuildingCommand.Member or (int)BuildingCommand.DragMember:
            case (int)BuildingCommand.Answer:
            case (int)BuildingCommand.Patient:
                DefaultLineShown = true;
                break;
        }
    }
    private void WipeInfoBar() => DefaultLineShown = false;

    /// <summary>The name line of the info bar (area 83), resting shown on the win it paints whole
    /// (stmwintownwin.htm's width), the bar's turns tracking ButtonRect[83]'s DrawMarked read window
    /// (Buildings.bas p299) and each ruleset turn's clears the person's answer lines (legend.bas
    /// p766).</summary>
    public bool DefaultLineShown { get; private set; }

    /// <summary>The seam an item screen settles a press through: a queued user strength demand
    /// waits for the next frame, no click to it the strength menu is the report of the press and
    /// the click to it is heard (polite questioner decline, entry-20 at PoohProcedure p1450).
    /// <paramref name="done"/> false is the declined demand that repeats its print every frame:
    /// no click is heard.</summary>
    public bool ItemPressed(bool done = true)
    {
        // A declined demand plays no sound.
        if (done) _sounds?.Play(23);
        // ORed, so any done press during the turn counts. Pressing consumes the flag and resets
        // it.
        _itemDone |= done;
        return done;
    }

    /// <summary>ButtonRect.Release's two consequences for a control that was held past the press.
    /// An arrow paged a second button earlier and the original's own bounds test fails it
    /// (rect.cls p516-533): the check is whether paging moved, not the far arrow's far side. An
    /// item screen's button for an entry answered on the guild screens rings as well.</summary>
    private void Pressing(ScreenPointer pointer, int pageBefore, int elapsedMs)
    {
        // The original's answer to a queued demand, the 71 of an inventory screen's GoldItem
        // (legend.bas p946-950), queues no click.
        bool itemDone = _itemDone;
        // An item answer rings a control only in the turn it happened.
        _itemDone = false;
        // The clocks run under every screen, the held past its release included: QUESTACTIVE reads
        // win/speech/talk (townwingui.bmp timing_state), which DRAWING_BLDGINTERIOR never names, so
        // a ball's wind-down holds its exit through a scalding first look at the common door
        // window (timing.cls p321-334: YouCanChooseFrame waits while QUESTACTIVE, the frame does
        // not step, and ButtonRect.Tick rides the frame).
        _press = _press is { Left: var left } pressing && left > elapsedMs ? pressing with { Left = left - elapsedMs } : null;
        // The ring clock above ticks every turn, clicked or not. A 200ms ring stays drawn for six
        // 33ms turns after the one it began in. Only a left click on a field of the raw face can
        // start a new ring.
        if (!pointer.Clicked || _built.Field(LastField) is not { } field) return;
        var command = (BuildingCommand)field.Command;
        // An arrow already at the first or last page does not move the page, so it gets no ring.
        bool pageMoved = command == BuildingCommand.Arrow && Page != pageBefore;
        bool pressed = pageMoved || (command == BuildingCommand.Item && itemDone && Rules is GuildRolesScreen or GuildTrainingScreen);
        // A click that presses nothing keeps the running ring going.
        _press = pressed
            ? (command, field.Argument, PressMs)
            : _press;
    }

    private void Carry(ScreenPointer pointer, ScreenElement field, IBuildingRules rules, IListScreen? list)
    {
        switch ((BuildingCommand)field.Command)
        {
            // On screens that keep their member, member clicks only sound. A right click sounds
            // only on a portrait, not on a step arrow.
            case BuildingCommand.Member or BuildingCommand.StepMember when rules.KeepsMember:
                if (pointer.Clicked || pointer.RightClicked && field.Command == (int)BuildingCommand.Member) _sounds?.Play(22);
                break;
            // Reached only when the rules do not keep the member.
            case BuildingCommand.Member:
                // STM_TOWNWIN p484 (CheckMouse): the portraits' rects 8-11 carry party members and
                // the name line reads them (p305, the 5-13 group): a member you click or
                // right-click changes who the town addresses. A right-click also opens the review
                // sub-screen on the member (stmwintownwin.htm).
                if (pointer.Clicked)
                {
                    _sounds?.Play(43);
                    // A left click sounds even on the member already steered. A right click sounds
                    // only when the member changes.
                    SteerTo(Party.Member(field.Argument));
                    break;
                }
                if (pointer.RightClicked)
                {
                    if (Party.Member(field.Argument) != Party.Steered) _sounds?.Play(43);
                    SteerTo(Party.Member(field.Argument));
                    // Steering happens first, so the review opens on the member that was clicked.
                    Open(closed => _seams.Review(Party.Steered, closed));
                }
                break;
            case BuildingCommand.StepMember:
                if (pointer.Clicked) { _sounds?.Play(42); SteerTo(Party.Step(Party.Steered, field.Argument == 1)); }
                break;
            case BuildingCommand.Ball when pointer.Clicked:
                {
                    _sounds?.Play(23);
                    // The field's argument must match a ball number from the same rules' Balls, or
                    // First throws.
                    var button = rules.Balls(this).First(ball => ball.Number == field.Argument);
                    Press(button.Operation);
                    break;
                }
            // Steps back at most one page per click, even if the list lost more than one page.
            case BuildingCommand.Item when pointer.Clicked:
                // Buildings.bas p338: an item screen whose list shrank below the page steps one
                // page back.
                if (list is not null && list.ClickItem(this, field.Argument) && Page > list.LastPage())
                    Page = Page > 0 ? Page - 1 : 0;
                break;
            case BuildingCommand.Arrow when pointer.Clicked && list is not null:
                // STM_TOWNWIN p298-303 and STM_TINCUP p166-168: the arrows page an item screen;
                // without one they are off the window.
                int changed = Page;
                // Argument 1 pages forward and any other value pages back, clamped to 0 and
                // LastPage.
                Page = field.Argument == 1
                    ? (Page < list.LastPage() ? Page + 1 : Page)
                    : (Page > 0 ? Page - 1 : Page);
                if (Page != changed) _sounds?.Play(23);
                break;
            case BuildingCommand.Patient when pointer.Clicked && rules is IPortraitScreen portr:
                portr.ClickPortrait(this, field.Argument);
                break;
            case BuildingCommand.DialogSkull when pointer.Held && pointer.Clicked:
                // BEGINFIX (Buildings.bas p370, p784): a held stroke seizes the skull once it
                // lands on it; the pickup re-arms the timing_state mouse clock its click
                // enforced (TownDialog.cls p214-217).
                Dialog.Begin(pointer.Y, false);
                break;
            // The person's lines: a print wipes the panel and is silent, the tickback carries and
            // sounds (CheckMouse, Buildings.bas p369).
            case BuildingCommand.Answer when pointer.Clicked:
                Talk.Answer(Party.Steered, field.Argument);
                break;
        }
    }

    /// <summary>
    /// Review and Pool are handled here for every screen and never reach Rules.Click. A screen's
    /// own operation code equal to either value would be caught here too.
    /// </summary>
    private void Press(int operation)
    {
        switch (operation)
        {
            case Review:
                // REVIEW (townbuilding.cls p5035): the sheet on whichever member is steered and
                // the screen comes back wide open around it. A building's list that lays out the
                // inventory (the candymaker's item 10) redoes its rows from the steered member
                // first, exactly as the screen's own GoldItem would (legend.bas p946-950).
                Open(closed => _seams.Review(Party.Steered, delegate
                {
                    // Closed first, so Busy drops before the list refresh runs.
                    closed();
                    (Rules as IListScreen)?.Refresh(this);
                }));
                break;
            case Pool:
                Inventory.PoolGold(Steered, -1, Party.Members);
                break;
            default:
                // The rules-class dispatch of rect.cls p237-279: a true click parks the operation
                // for PressMs (BUTTONON).
                if (Rules.Click(this, operation))
                {
                    Pending = operation;
                    PendingLeft = PressMs;
                }
                break;
        }
    }

    private void SteerTo(int member)
    {
        // Steering to the current member changes nothing, not even the replies.
        if (member == Party.Steered) return;
        // STM_TOWNWIN p298-306, CheckMouse p484-494 (areas 8-13): a member ball steers the town
        // (Dainas moves Party.Button to the pressed member and PlayerUp writes the whole tab to
        // BUILDING); the reply the old member's last click left on the panel moves to the newly
        // steered member.
        int old = Party.Steered;
        var reply = Talk.Replies[old];
        // Moved only when the old member had a reply. Otherwise the new member keeps its own.
        if (reply is not null) { Talk.Replies[member] = reply; Talk.Replies[old] = null; }
        Party.Steered = member;
        Talk.Greet(member);
        // Driven after the steering so the refresh reads the member the town speaks to.
        (Rules as IListScreen)?.Refresh(this);
    }

    /// <summary>A busy window (Buildings.bas STM_REVIEW p56-75, STM_TINCUP p152-174; review.cls):
    /// the building screen stays up and its input stops until the sub's click-exit returns it to
    /// the full screen (DIVERT ..., OLDSTATE). The seam sets the window pictures and the game
    /// screen's reads; Busy drops when its <c>closed</c> arrives.</summary>
    private void Open(Action<Action> screen)
    {
        // Set before the seam runs, so a seam that calls closed at once leaves Busy false.
        Busy = true;
        screen(() => Busy = false);
    }

    /// <summary>
    /// Never reset: after this, Turn only lets speech run.
    /// </summary>
    public void Leave() => Left = true;
    void IBuildingSeams.Asked(string what) => Asked.Add(what);

    /// <summary>The built face as shown: every control inert and the skull at the drag's
    /// position under a running drag, otherwise the control whose press clock runs drawn held
    /// down.</summary>
    private ScreenLayout Shown(ScreenLayout layout)
    {
        // ButtonRects under a running drag (Buildings.bas p756-759): PlayerUp sets ST_BUILDING then
        // DrawRect marks code[WHICH_SKULL]; the focused skull rect owns the draw pointer, so every
        // marked code's rects return before their own codes are read.
        if (Dialog.Active)
        {
            // Under a drag every control is inert, and the skull is redrawn at the drag's pixels.
            var during = new List<ScreenElement>();
            during.AddRange(layout.Elements.Select(e => e.Command == (int)BuildingCommand.DialogSkull
                ? e with { Area = ClassicInterface.Skull(size: 1, Dialog.Pixels), Inert = true }
                : e with { Inert = true }));
            return new ScreenLayout(during);
        }
        if (_press is not var (command, argument, _))
            return layout;

        var pressed = new List<ScreenElement>();
        // Both command and argument must match, so only the control that was pressed is drawn
        // held.
        pressed.AddRange(layout.Elements.Select(e => e.Command == (int)command && e.Argument == argument
            ? e with { Pressed = true }
            : e));
        return new ScreenLayout(pressed);
    }
}
