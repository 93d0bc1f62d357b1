namespace QUAVIRA.Core.Text;

/// <summary>
/// One conversation's queued lines: each line's text, who speaks it, and the timer that
/// paces the read-out.
/// </summary>
public sealed class DialogQueue
{
    private readonly DialogLines _lines;
    private readonly IDialogSeams _seams;
    private readonly Func<int, string> _textMessage;

    /// <summary>How many lines the queue can hold.</summary>
    public const int Capacity = 128;

    // Line kinds.
    public const int KindLine = 2;
    public const int KindNpc = 3;
    public const int KindText = 4;
    public const int KindShop = 5;

    // Limits, the narrator's talk index, its speech kind, and the timer value that waits out
    // a talker's ending.
    private const int MostQueued = 127;
    private const int Narrator = 240;
    private const int NarratorKind = 78;
    private const int Waiting = 10000000;

    // The party's slots, the per-character reading rate, and the minimum line time.
    private const int NpcSlots = 6;
    private const int MsPerChar = 50;
    private const int MsLeast = 2000;

    // The talker flag set while its talking sequence loops.
    private const int InTalkLoop = 0x800000;

    /// <summary>The engine seams — IDialogSeams documents the contract.</summary>
    public DialogQueue(DialogLines lines, IDialogSeams seams, Func<int, string> textMessage)
    {
        _lines = lines;
        _seams = seams;
        _textMessage = textMessage;
        Messages = new byte[Capacity][];
        Numbers = new int[Capacity];
        Kinds = new int[Capacity];
    }

    /// <summary>The queued texts, NUL-terminated.</summary>
    public byte[][] Messages { get; }

    /// <summary>A queued text's table number (0 for lines).</summary>
    public int[] Numbers { get; }

    /// <summary>The queued lines' kinds.</summary>
    public int[] Kinds { get; }

    /// <summary>How many lines are queued.</summary>
    public int Count { get; set; }

    /// <summary>The line's timer; 10000000 waits out a talker's ending.</summary>
    public int Timer { get; set; }

    /// <summary>The narrator's page among pages seen.</summary>
    public int Page { get; set; }

    /// <summary>The start of the page on screen.</summary>
    public int Current { get; set; }

    /// <summary>The start of a queued text's next page, or 0.</summary>
    public int Next { get; set; }

    /// <summary>Set when a new page is shown.</summary>
    public bool NewInfo { get; set; }

    /// <summary>Queue a written line.</summary>
    public void QueueLine(string text)
    {
        // Stops at 127 entries, one short of the arrays' 128 slots. When the queue is full or the
        // text is empty, the line is dropped without notice.
        if (Count < MostQueued && text.Length > 0)
        {
            Messages[Count] = DialogLines.Bytes(text);
            Numbers[Count] = 0;
            Kinds[Count] = KindLine;
            Count++;
        }
    }

    /// <summary>Queue a text from the text table.</summary>
    public void QueueText(int number)
    {
        if (Count < MostQueued && number != -1)
        {
            Messages[Count] = DialogLines.Bytes(_textMessage(number));
            Numbers[Count] = number;
            Kinds[Count] = KindText;
            Count++;
        }
    }

    /// <summary>Queue an NPC's speech.</summary>
    public void QueueNpc(byte[] text, int number)
    {
        // A null, empty or NUL-led text is dropped. The copy keeps the bytes before the first NUL
        // and appends one NUL.
        if (Count < MostQueued && text is not null && text.Length > 0 && text[0] != 0)
        {
            int t = DialogLines.CLength(text, 0);
            Messages[Count] = [.. text[..t], 0];
            Numbers[Count] = number;
            Kinds[Count] = KindNpc;
            Count++;
        }
    }

    /// <summary>Remove the first queued line; the rest shift down a place.</summary>
    public void Pop()
    {
        if (Count <= 0)
        {
            throw new InvalidOperationException("DEEP6: POP DIALOGQUEUE ON EMPTY QUEUE!");
        }

        if (Messages[0] is not null)
        {
            Messages[0] = null!;
            Numbers[0] = 0;
            Kinds[0] = 0;
        }

        Count--;
        for (int idx = 0; idx < Count; idx++)
        {
            Messages[idx] = Messages[idx + 1];
            Numbers[idx] = Numbers[idx + 1];
            Kinds[idx] = Kinds[idx + 1];
        }

        // The new head line starts from its first page with no timer, so the next Check calls
        // Start on it.
        Page = 0;
        Current = 0;
        Next = 0;
        Timer = 0;
    }

    /// <summary>A page's reading time: MsPerChar milliseconds a character, plus MsLeast.</summary>
    public static int TextTime(byte[] text, int start, int end) =>
        MsPerChar * (end != 0 ? end - start : DialogLines.CLength(text, start)) + MsLeast;

    /// <summary>Pace the queue one frame's worth of <paramref name="frameMs"/>.</summary>
    public void Check(int frameMs)
    {
        if (Count <= 0)
        {
            return;
        }

        if (Messages[0] is null)
        {
            Pop();
            return;
        }

        // Timer reads 0 before a line starts, a positive count while it shows, and -1 once it is
        // done. The block below retires a line at any nonzero value.
        if (Timer > 0)
        {
            switch (Kinds[0])
            {
                case 0:
                case 1:
                case KindLine:
                    // Written lines never wait: a running timer ends at once and the line pops in
                    // this same call.
                    Timer = -1;
                    break;
                case KindNpc:
                    NpcWaits(frameMs);
                    return;
                case KindShop:
                    // While the shop timer reads Waiting, nothing here moves it.
                    if (Timer != Waiting)
                    {
                        int p = _seams.ShopTalker(Numbers[0]);
                        // A missing talker, or one whose bit reads -1, is paced by the timer. A
                        // bit of 0 means the talker has finished.
                        if (p < 0 || _seams.TalkBit(p) == -1)
                        {
                            CountDown(frameMs);
                            return;
                        }

                        if (_seams.TalkBit(p) == 0)
                        {
                            Timer = -1;
                        }
                    }

                    return;
                case KindText:
                {
                    // A bit of -1 is paced by the timer. A bit of 0 retires the text on the next
                    // Check. Any other value waits until the narrator's page moves past Page.
                    sbyte bit = _seams.TalkBit(Narrator);
                    if (bit == -1)
                    {
                        CountDown(frameMs);
                        return;
                    }

                    if (bit == 0)
                    {
                        Timer = -1;
                        return;
                    }

                    if (_seams.NarratorPage <= Page)
                    {
                        return;
                    }

                    // A page turn retires this page in the same call: the block below moves on to
                    // Next or pops.
                    Page = _seams.NarratorPage;
                    Timer = -1;
                    break;
                }
            }
        }

        if (Timer != 0)
        {
            // Zeroed first so that a text kept at the head for its next page is restarted by Start
            // below.
            Timer = 0;
            switch (Kinds[0])
            {
                case 0:
                case 1:
                case KindLine:
                    Pop();
                    break;
                case KindNpc:
                    _seams.NpcTerminate(Numbers[0]);
                    Pop();
                    break;
                case KindText:
                    // A multi-page text keeps its place in the queue; only its last page pops it.
                    if (Next > 0)
                    {
                        Current = Next;
                        Next = 0;
                    }
                    else
                    {
                        Pop();
                    }

                    break;
                case KindShop:
                    _seams.ShopTerminate(Numbers[0]);
                    Pop();
                    break;
            }

            if (Count <= 0)
            {
                return;
            }
        }

        Start();
    }

    /// <summary>Start showing the first queued line.</summary>
    private void Start()
    {
        byte[] text = Messages[0];
        // Format gives the start of the following page, or 0 when this page ends the text.
        Next = _lines.Format(text, Current);
        switch (Kinds[0])
        {
            case 0:
            case 1:
            case KindLine:
                // A written line shows for a single Check; the -1 pops it on the next call.
                Timer = -1;
                NewInfo = true;
                return;
            case KindNpc:
                Timer = _seams.NpcStartDialog(Numbers[0]);
                break;
            case KindText:
                // Only while Page is 0 does the narrator's speech play. A page turn taken from the
                // narrator's page count leaves Page above 0, so later pages don't replay it.
                if (Page == 0)
                {
                    _seams.PlayTalk(Narrator, Numbers[0], NarratorKind);
                }

                // The same sum as TextTime: a 30-character page gives 50 * 30 + 2000 = 3500 ms.
                Timer = MsPerChar * (Next != 0 ? Next - Current : DialogLines.CLength(text, Current))
                    + MsLeast;
                break;
            case KindShop:
                Timer = _seams.ShopStartDialog(Numbers[0]);
                break;
        }

        NewInfo = true;
    }

    /// <summary>Count the timer down by a frame; at its end it reads -1.</summary>
    private void CountDown(int frameMs)
    {
        // Counting down never lands on 0, which would read as not started. For example, 100 less a
        // 33 ms frame leaves 67, but 30 against a 33 ms frame ends at -1.
        if (Timer <= frameMs || Timer - frameMs < 1)
        {
            Timer = -1;
        }
        else
        {
            Timer -= frameMs;
        }
    }

    /// <summary>A speaking NPC's timer.</summary>
    private void NpcWaits(int frameMs)
    {
        int bit = _seams.NpcTalker(Numbers[0]);
        // This method never changes a timer that reads Waiting.
        if (Timer == Waiting)
        {
            // Waiting out a talking animation's end.
            if (bit > NpcSlots && _seams.TalkBit(bit) == 0 && _seams.Species(bit) != 0
                && (_seams.Flags(bit) & InTalkLoop) != 0)
            {
                _seams.NpcTalkAnimEnd(bit);
            }

            return;
        }

        // With no talker or no talk state the timer runs. A nonzero bit means still speaking, so
        // the timer holds. A bit of 0 ends the line.
        if (bit < 0 || _seams.TalkBit(bit) == -1)
        {
            CountDown(frameMs);
        }
        else if (_seams.TalkBit(bit) != 0)
        {
            // Slots past the party's with a species run their talking animation.
            if (bit > NpcSlots && _seams.Species(bit) != 0)
            {
                _seams.NpcTalkAnim(bit, 0);
            }
        }
        else
        {
            Timer = -1;
        }
    }
}
