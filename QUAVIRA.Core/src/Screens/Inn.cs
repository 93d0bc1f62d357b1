/*
 * Runs the inn screen one turn at a time and edits the roster and the town party. Each Turn
 * rebuilds the roster status and the layout, then either counts down a deferred press or handles
 * the clicked field: joining a roster row, steering a member, or pressing a ball. Create, Remove,
 * Revert and Leave are queued through Wait and only run in Act once PressMs has passed. Dialogs,
 * reviews and creation go through Open, which holds Busy until the seam calls back, and Turn does
 * nothing while Busy or Left is set. RosterStatus derives which rows may join and each row's
 * status code.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// Entering the inn from town: who is registered, who comes along.
///
/// <para>Create, Remove, Revert and leaving begin a short press. The drawing changes at once,
/// and the operation carries out when the press time runs.</para>
///
/// <para>The inn's other balls answer here too. Review shows the steered member, and Pool
/// gathers the party's gold on the steered member.</para>
/// </summary>
public sealed class Inn(IRoster roster, TownParty party, IInnLayout layout, IInnSeams seams,
    InnTexts texts, Inventory inventory, int town, int player, bool revertOffered,
    QUAVIRA.Core.Sound.SoundCues? sounds = null)
{
    private readonly IRoster _roster = roster;
    private readonly IInnLayout _layout = layout;
    private readonly IInnSeams _seams = seams;
    private readonly InnTexts _texts = texts;
    private readonly Inventory _inventory = inventory;
    private readonly int _town = town;
    private readonly int _player = player;
    private readonly Sound.SoundCues? _sounds = sounds;
    private const int Create = 39;
    private const int Remove = 72;
    private const int Review = 37;
    private const int Pool = 68;
    private const int Exit = 20;
    private const int Revert = 40;
    private const int Leave = 1;
    private const int None = -1;
    public const int PressMs = 200;
    public const int AtTheInn = 0;
    public const int OutOnAdventure = 1;
    public const int InTheParty = 2;
    public TownParty Party { get; } = party;
    /// <summary>
    /// Evaluated once when the inn is built: false once 15 rows are listed or outside town 0.
    /// </summary>
    public bool CreateOffered { get; } = RosterRules.Listed(roster).Count != 15 && town == 0;
    public bool RevertOffered { get; } = revertOffered;

    /// <summary>The deferred operation (-1 while nothing waits) and how much press time remains.</summary>
    public int Pending { get; private set; } = None;
    public int PendingLeft { get; private set; }
    public ScreenLayout Layout { get; private set; } = ScreenLayout.Empty;
    public RosterStatus Status { get; private set; } = RosterStatus.Empty;
    public bool Left { get; private set; }
    public bool Busy { get; private set; }

    /// <summary>Fires each turn once the pointer has been read.</summary>
    public System.Action? InputRead { get; set; }

    /// <summary>The balls offered this turn.</summary>
    public IReadOnlyList<InnBall> Balls()
    {
        List<InnBall> balls = [];
        if (CreateOffered) balls.Add(InnBall.Create);
        // Remove, Review and Pool appear only with at least one member, and Exit always appears.
        if (Party.Count > 0) { balls.Add(InnBall.Remove); balls.Add(InnBall.Review); balls.Add(InnBall.Pool); }
        balls.Add(InnBall.Exit);
        if (RevertOffered) balls.Add(InnBall.Revert);
        return balls;
    }

    /// <summary>The operation a ball presses.</summary>
    public static int Operation(InnBall ball) => ball switch
    {
        InnBall.Create => Create,
        InnBall.Remove => Remove,
        InnBall.Review => Review,
        InnBall.Pool => Pool,
        InnBall.Exit => Exit,
        _ => Revert,
    };

    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        // While a seam screen is open or after leaving, even a pending press stops counting down.
        if (Busy || Left) return;
        // Rebuilt every turn, so a join or removal from the previous turn shows in this turn's
        // selectability and layout.
        Status = RosterStatus.Of(_roster, _town);
        Layout = _layout.Build(Party.Count, Balls(), RosterRules.Listed(_roster));
        ScreenElement? element = Layout.Field(Layout.FieldAt(pointer.X, pointer.Y));
        // Fires before any pending press is handled, and also when the pointer is over no field.
        InputRead?.Invoke();

        // While a press waits, clicks are ignored because this branch always returns.
        if (Pending != None)
        {
            // With PressMs 200 and 50 ms turns, the remaining time goes 150, 100, 50, and the
            // fourth turn runs the operation because 50 is not greater than 50.
            if (PendingLeft > elapsedMs) { PendingLeft -= elapsedMs; return; }
            int operation = Pending;
            // Cleared before Act, so the operation runs once.
            Pending = None; PendingLeft = 0;
            Act(operation);
            return;
        }
        if (element is null) return;

        switch ((InnCommand)element.Command)
        {
            // Clicks that match no guarded case do nothing.
            case InnCommand.Roster when pointer.Clicked:
                Join(element.Argument);
                break;
            case InnCommand.Member when pointer.Clicked && Party.Count > 0:
                _sounds?.Play(Sound.InterfaceSounds.SelectMember);
                Party.Steered = Party.Member(element.Argument);
                break;
            case InnCommand.Member when pointer.RightClicked && Party.Count > 0:
                if (Party.Member(element.Argument) != Party.Steered) _sounds?.Play(Sound.InterfaceSounds.SelectMember);
                Party.Steered = Party.Member(element.Argument);
                // Opening a review on right-click also makes that member the steered one.
                Open(done => _seams.Review(Party.Steered, done));
                break;
            case InnCommand.StepMember when pointer.Clicked && Party.Count > 0:
                _sounds?.Play(Sound.InterfaceSounds.NextMember);
                // An argument of 1 steps one way and any other value steps the other way. The
                // select cue plays only when steering actually changes.
                int next = Party.Step(Party.Steered, element.Argument == 1);
                if (next != Party.Steered) _sounds?.Play(Sound.InterfaceSounds.SelectMember);
                Party.Steered = next;
                break;
            case InnCommand.Ball when pointer.Clicked:
                _sounds?.Play(Sound.InterfaceSounds.Click);
                Press((InnBall)element.Argument);
                break;
        }
    }

    private void Press(InnBall ball)
    {
        // Any ball without its own mapping presses Revert. Create and Remove are dropped here when
        // their guards fail.
        switch (Operation(ball))
        {
            case Create when CreateOffered: Wait(Create); break;
            case Remove when Party.Count > 0: Wait(Remove); break;
            case Revert:
                // The answer to the first question is ignored. Only a second answer of 1 queues
                // Revert. done clears Busy either way, so the countdown starts on the next turn.
                Open(done => _seams.Ask(_texts.RevertWarning, false, _ =>
                    _seams.Ask(_texts.RevertQuestion, true, yes =>
                    {
                        if (yes == 1) Wait(Revert);
                        done();
                    })));
                break;
            case Review:
                Open(done => _seams.Review(Party.Steered, done));
                break;
            case Pool when Party.Count > 0:
                _inventory.PoolGold(Party.Records[Party.Steered], None, Party.Members);
                break;
            case Exit: LeaveOrWarn(); break;
        }
    }

    private void LeaveOrWarn()
    {
        // Both warnings only show a message and keep the player at the inn. Leaving needs no party
        // out on adventure and no member with a nonzero Petrified value.
        if (Status.PartyOut && Party.Count > 0) Open(done =>
            _seams.Ask(_texts.PartyAway, false, _ => done()));
        else if (Party.Members.Any(m => m.Petrified != 0)) Open(done =>
            _seams.Ask(_texts.AtTheMorgue, false, _ => done()));
        else Wait(Leave);
    }

    /// <summary>
    /// Overwrites any pending operation and restarts the full press time.
    /// </summary>
    private void Wait(int operation)
    {
        Pending = operation;
        PendingLeft = PressMs;
    }

    private void Open(System.Action<System.Action> screen)
    {
        // Busy is set before the screen runs, so a seam that calls done at once leaves Busy false,
        // not stuck true.
        Busy = true;
        screen(() => Busy = false);
    }

    private void Act(int operation)
    {
        switch (operation)
        {
            case Create:
                // A negative slot means no free row, and the Create press then does nothing.
                int slot = RosterRules.FreeSlot(_roster);
                if (slot >= 0) Open(done => _seams.Create(slot, done));
                break;
            case Remove:
                TakeOut();
                break;
            case Revert:
                RevertGame();
                break;
            case Leave:
                Left = true;
                break;
        }
    }

    private void Join(int rosterSlot)
    {
        // Uses the status built at the start of this turn.
        if (!Status.Selectable[rosterSlot]) return;
        // The party holds at most six members, and a seventh join plays the refuse cue.
        if (Party.Count >= 6) { _sounds?.Play(Sound.InterfaceSounds.Refuse); return; }
        _sounds?.Play(Sound.InterfaceSounds.Click);
        _roster.Values[rosterSlot] = InTheParty;
        _roster.WriteHeader();
        PartyMember member = _roster.Read(rosterSlot);
        member.Group = 0;
        member.Player = _player;
        Party.Add(member);
    }

    private void TakeOut()
    {
        // If the steered value is not found in Order, the first entry in Order is taken out.
        int index = Party.Order.ToList().IndexOf(Party.Steered);
        int partySlot = Party.Order[index < 0 ? 0 : index];
        PartyMember member = Party.Records[partySlot];
        _roster.Write(member.RosterSlot, member, 0);
        Party.Remove(partySlot);
    }

    private void RevertGame()
    {
        // The seam reverts first, then every roster value is zeroed, the header is saved, and the
        // party is emptied.
        _seams.Revert();
        Array.Clear(_roster.Values);
        _roster.WriteHeader();
        Party.Clear();
    }

    /// <summary>Writes every party member back to their roster record and empties the party.</summary>
    public static void PartyToInn(IRoster roster, TownParty party)
    {
        foreach (PartyMember member in party.Members)
            roster.Write(member.RosterSlot, member, 0);
        party.Clear();
    }
}

/// <summary>The roster tally across all 15 positions: which rows may join the party
/// (at the inn and from this town) and every row's status code.</summary>
public sealed record RosterStatus(bool[] Selectable, int[] Statuses, bool PartyOut)
{
    public static RosterStatus Empty { get; } = new(new bool[15], new int[15], false);

    public static RosterStatus Of(IRoster roster, int town)
    {
        bool[] selectable = new bool[15];
        int[] statuses = new int[15];
        bool partyOut = false;
        foreach (int slot in RosterRules.Listed(roster))
        {
            int column = roster.Values[slot];
            // Set when any listed row's value is 1.
            partyOut |= column == 1;
            PartyMember member = roster.Read(slot);
            // The later checks override in order. For example, a row with value 0, Petrified 3 and
            // another home town starts at 1, becomes 4, then becomes 3 because of the town check.
            // A row with value 1, Petrified 1 and the same town starts at 2 and ends at 5.
            int status = member.Petrified switch
            {
                1 => 2,
                0 => 0,
                _ => 1,
            };
            if (column != 1 && member.Petrified != 0) status = 4;
            if (member.HomeTown != town) status = 3;
            if (column != 0 && status != 4) status = 5;
            statuses[slot] = status;
            // Only rows at the inn (value 0) from this town may join.
            selectable[slot] = column == 0 && member.HomeTown == town;
        }
        return new RosterStatus(selectable, statuses, partyOut);
    }
}
