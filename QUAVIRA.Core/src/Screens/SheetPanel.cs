using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The character sheet's own band: the member buttons, the arrows that step between
/// members, the book tabs, Exit and the status ball buttons. The driver supplies the
/// outcomes of the actions, and this keeps the tab and arrow presses as well as the
/// waiting and the member stepping.
/// </summary>
public sealed partial class SheetPanel(ISheetParty party, ISheetSeams seams, SoundCues? sounds = null)
{
    /// <summary>
    /// The original lights each pressed button this long.
    /// </summary>
    public const int PressMs = 200;

    /// <summary>
    /// Closes the sheet once the button light runs out.
    /// </summary>
    public const int CloseOperation = 1;

    public const int LevelUpOperation = 69;

    public const int RenameOperation = 45;

    public const int DeleteOperation = 46;

    public const int PoolOperation = 68;

    private const int NoJump = -1;

    public SoundCues? Sounds { get; } = sounds;

    /// <summary>
    /// The status ball panel's round buttons in display order, the pool offered only in town.
    /// </summary>
    public static ReadOnlySpan<int> BallOperation => [RenameOperation, DeleteOperation, LevelUpOperation, PoolOperation, 1];

    /// <summary>
    /// The book each tab opens, by the tab pick's argument, in the order the tabs are drawn.
    /// </summary>
    public static ReadOnlySpan<SheetBook> TabBooks =>
        [SheetBook.Inventory, SheetBook.Spells, SheetBook.Statistics, SheetBook.Skills, SheetBook.Journal, SheetBook.Map];

    /// <summary>
    /// One light per tab, indexed by the tab pick's argument like TabBooks. Each holds the
    /// milliseconds left.
    /// </summary>
    public int[] TabPress { get; } = new int[6];

    /// <summary>
    /// Index 0 is the back arrow and 1 the ahead arrow, as Step reads a nonzero argument as ahead.
    /// </summary>
    public int[] StepPress { get; } = new int[2];

    /// <summary>
    /// The operation waiting for its button light to run out; -1 when none.
    /// </summary>
    public int Waiting { get; private set; } = -1;

    /// <summary>
    /// Milliseconds left before the waiting operation runs.
    /// </summary>
    public int WaitingMs { get; private set; }

    /// <summary>
    /// Whether the record has the experience for a level, the original's own condition.
    /// </summary>
    public static bool CanRise(PartyMember record)
    {
        // Experience exactly equal to the next level's figure is enough.
        return record.NextLevelExperience <= record.Experience;
    }

    /// <summary>
    /// Closing, levelling up, renaming or deleting once the pressed button's light runs out.
    /// </summary>
    public SheetTurn? WaitingDeed(int member, int elapsedMs)
    {
        if (Waiting == -1)
        {
            return null;
        }
        // A frame that reaches the remaining time exactly runs the operation in that frame.
        if (elapsedMs < WaitingMs)
        {
            WaitingMs -= elapsedMs;
            return SheetTurn.Stay;
        }
        // The wait is cleared before any seam call, so each press runs its operation once.
        int operation = Waiting;
        Waiting = -1;
        WaitingMs = 0;
        if (operation == CloseOperation)
        {
            return SheetTurn.Closed;
        }
        if (operation == LevelUpOperation)
        {
            seams.LevelUp(member);
        }
        else if (operation == RenameOperation && party.DeleteOffered)
        {
            seams.Rename(member);
        }
        else if (operation == DeleteOperation && party.DeleteOffered)
        {
            seams.Delete(member);
        }
        return SheetTurn.Stay;
    }

    /// <summary>
    /// True when any tab light ran out.
    /// </summary>
    public bool CountDown(int elapsedMs)
    {
        bool changed = false;
        for (int tab = 0; tab < TabPress.Length; tab++)
        {
            // Only tab lights report running out. The step arrow lights fall to 0 without being
            // reported.
            if (TabPress[tab] != 0)
            {
                if (TabPress[tab] <= elapsedMs)
                {
                    TabPress[tab] = 0;
                    changed = true;
                }
                else
                {
                    TabPress[tab] -= elapsedMs;
                }
            }
        }
        for (int arrow = 0; arrow < StepPress.Length; arrow++)
        {
            StepPress[arrow] = StepPress[arrow] > elapsedMs ? StepPress[arrow] - elapsedMs : 0;
        }
        return changed;
    }

    /// <summary>
    /// The book and member the pick asks for; null when the pick is not the band's.
    /// </summary>
    public SheetTurn? Command(SheetBook book, int member, SheetPick pick, ScreenPointer pointer)
    {
        switch (pick.Command)
        {
            case SheetCommand.Member:
                // A right click also switches members, but only a left click on the member already
                // shown plays the sound.
                if (!pointer.Clicked && !pointer.RightClicked)
                {
                    return SheetTurn.Stay;
                }
                // The argument is the button's position, and the party maps it to the member shown
                // there.
                int chosen = party.Member(pick.Argument);
                if (!party.CanShow(chosen))
                {
                    seams.Refuse();
                    return SheetTurn.Stay;
                }
                if (chosen == member && pointer.Clicked)
                {
                    sounds?.Play(43);
                }
                return chosen != member ? new SheetTurn(book, chosen, false) : SheetTurn.Stay;
            case SheetCommand.StepMember:
                if (!pointer.Clicked)
                {
                    return SheetTurn.Stay;
                }
                sounds?.Play(42);
                StepPress[pick.Argument] = PressMs;
                // The arrow lights and sounds even when no other member can be shown and the step
                // comes back to the same one.
                int stepped = Step(member, pick.Argument != 0);
                return stepped != member ? new SheetTurn(book, stepped, false) : SheetTurn.Stay;
            case SheetCommand.Tab:
                if (!pointer.Clicked)
                {
                    return SheetTurn.Stay;
                }
                sounds?.Play(23);
                TabPress[pick.Argument] = PressMs;
                // NoJump keeps the current member while the book changes.
                return new SheetTurn(TabBooks[pick.Argument], NoJump, false);
            case SheetCommand.Exit:
                if (pointer.Clicked)
                {
                    sounds?.Play(23);
                    // Closing waits for the Exit light to run out; WaitingDeed then reports
                    // Closed.
                    Wait(CloseOperation);
                }
                return SheetTurn.Stay;
            case SheetCommand.StatusBall:
                if (pointer.Clicked)
                {
                    sounds?.Play(23);
                    int operation = BallOperation[pick.Argument];
                    // The pool runs at once with no light wait, and only in town. Outside town the
                    // click only plays its sound.
                    if (operation == PoolOperation)
                    {
                        if (party.InTown)
                        {
                            seams.PoolGold(member);
                        }
                    }
                    else
                    {
                        Wait(operation);
                    }
                    return SheetTurn.Stay;
                }
                return SheetTurn.Stay;
        }
        // Null lets the caller hand the pick on to the other handlers.
        return null;
    }

    private void Wait(int operation)
    {
        Waiting = operation;
        WaitingMs = PressMs;
    }

    /// <summary>
    /// The neighbouring party member, skipping those that cannot be shown. Back from the
    /// first goes round to the last and ahead of it to the first again.
    /// </summary>
    public int Step(int member, bool next)
    {
        int count = party.Count;
        int start = 0;
        // Finds the member's position in the party order.
        for (; start < count && party.Member(start) != member; start++)
        {
        }
        for (int step = 0; step < count; step++)
        {
            // Wraps both ways. With 4 members, back from position 0 gives (4 + 0 - 1) % 4 = 3.
            start = next ? (start + 1) % count : (count + start - 1) % count;
            int candidate = party.Member(start);
            // Reaching the member again after a full round stops the search. An empty party runs
            // no step, so there is no modulo by zero and the member comes back.
            if (candidate == member || party.CanShow(candidate))
            {
                return candidate;
            }
        }
        return member;
    }
}
