using System.Collections.Generic;

namespace QUAVIRA.Content.Saves;

/// <summary>
/// Record equality compares the list and array members by reference, so two saves whose lists hold
/// equal contents in separate instances are unequal. Copies made with `with` share those same
/// lists.
/// </summary>
public sealed record SegmentNpc(
    int Creature,
    sbyte TalkingTo,
    int BusyTime,
    IReadOnlyList<byte> Greeted,
    IReadOnlyList<byte> BusyFor,
    IReadOnlyList<int> Wait,
    int GreetRange)
{
    public int ActiveSlot { get; init; }

    /// <summary>Shopkeeper creature number.</summary>
    public int Number { get; init; }

    public int Purse { get; init; }

    /// <summary>Shop stock item ids.</summary>
    public IReadOnlyList<short> Stock { get; init; } = [];

    public IReadOnlyList<int> Prices { get; init; } = [];

    /// <summary>Things sold.</summary>
    public IReadOnlyList<short> SellList { get; init; } = [];

    /// <summary>0 not running; else 20 after a RESUME.</summary>
    public byte RunState { get; init; }

    /// <summary>0= haggle;  1 -= say something/goto 2= NonHaggle/Cost 3= CANTAFFORDIT 4= DOYOUHAVE/NO.</summary>
    public byte Trade { get; init; }

    public IReadOnlyList<short> Flags { get; init; } = [];

    public int ByeRange { get; init; }

    /// <summary>While not moving: once reaches IdleAlarm run IDLEHANDLER.</summary>
    public int IdleSeconds { get; init; }

    /// <summary>Slots 244–259.</summary>
    public IReadOnlyList<short> Handlers { get; init; } = [];

    /// <summary>When set, YIELD stops execution at the next statement once the step has run this many more.</summary>
    public int YieldMark { get; init; }

    public IReadOnlyList<SegmentNpcAct> Acts { get; init; } = [];

    public IReadOnlyList<SegmentNpcWait> Waits { get; init; } = [];

    /// <summary>
    /// Has no default, so it stays null unless an initializer sets it. The array is mutable and
    /// shared by `with` copies.
    /// </summary>
    internal byte[] Unread292 { get; init; }

    /// <summary>
    /// Null when not set, and one array is shared between copies made with `with`.
    /// </summary>
    public byte[] WaitEntries { get; init; }

    /// <summary>
    /// Returns only the seven positional values, so init-only members such as Acts and Waits must
    /// be read by name.
    /// </summary>
    public void Deconstruct(out int Creature, out sbyte TalkingTo, out int BusyTime, out IReadOnlyList<byte> Greeted, out IReadOnlyList<byte> BusyFor, out IReadOnlyList<int> Wait, out int GreetRange)
    {
        Creature = this.Creature;
        TalkingTo = this.TalkingTo;
        BusyTime = this.BusyTime;
        Greeted = this.Greeted;
        BusyFor = this.BusyFor;
        Wait = this.Wait;
        GreetRange = this.GreetRange;
    }
}

/// <summary>
/// Text is compared by reference, so equal bytes in different arrays make two acts unequal.
/// </summary>
public sealed record SegmentNpcAct(short By, short Act, short Resume, short Argument, short Extra, byte[] Text)
{
    public void Deconstruct(out short By, out short Act, out short Resume, out short Argument, out short Extra, out byte[] Text)
    {
        By = this.By;
        Act = this.Act;
        Resume = this.Resume;
        Argument = this.Argument;
        Extra = this.Extra;
        Text = this.Text;
    }
}

/// <summary>One saved WaitList row — TWaitPlot.Save order.</summary>
public sealed record SegmentNpcWait(short Member, short Kind, short Resume, int MsLeft)
{
    public void Deconstruct(out short Member, out short Kind, out short Resume, out int MsLeft)
    {
        Member = this.Member;
        Kind = this.Kind;
        Resume = this.Resume;
        MsLeft = this.MsLeft;
    }
}
