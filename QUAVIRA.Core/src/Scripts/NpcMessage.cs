namespace QUAVIRA.Core.Scripts;

// A queued bubble: who speaks it, the member it is meant for, its line, and the reply it waits for.
public sealed class NpcMessage
{
    /// <summary>
    /// CopyFrom and Copy share this array rather than duplicating it.
    /// </summary>
    public byte[] Text;
    /// <summary>
    /// Npc, Member and Line start at -1, the NoSlot value NpcMessages tests against.
    /// </summary>
    public int Npc = -1, Resume;
    public int Member = -1, Answers;
    public int Line = -1, Response;
    public int Id;
    public byte TextTail;

    public void CopyFrom(NpcMessage other)
    {
        Text = other.Text;
        TextTail = other.TextTail;
        Npc = other.Npc; Resume = other.Resume; Member = other.Member;
        Answers = other.Answers; Line = other.Line; Response = other.Response; Id = other.Id;
    }

    public NpcMessage Copy() => new NpcMessage { Text = Text, TextTail = TextTail, Npc = Npc, Resume = Resume,
        Member = Member, Answers = Answers, Line = Line, Response = Response, Id = Id };
}
