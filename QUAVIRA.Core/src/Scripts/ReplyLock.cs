namespace QUAVIRA.Core.Scripts;

// A member's present reply lock.  The waiting and npc members are held by index into shared arrays rather
// than copied out, and the other three ride beside them.
public sealed class ReplyLock
{
    readonly short[] _waiting, _npc;
    readonly int _member;

    public ReplyLock(short[] waiting, short[] npc, int member) { _waiting = waiting; _npc = npc; _member = member; }
    /// <summary>
    /// Uses private one-entry columns for member 0.
    /// </summary>
    public ReplyLock() : this(new short[1], new short[1], 0) { }

    /// <summary>
    /// Reads and writes go straight into the shared column, so every holder of that array sees
    /// them.
    /// </summary>
    public short Waiting { get => _waiting[_member]; set => _waiting[_member] = value; }
    public short Npc { get => _npc[_member]; set => _npc[_member] = value; }
    public short Answers, Extra, Response;
}

/// <summary>
/// A reply lock's Waiting word: 0 is free, and every reader takes any other value as waiting.
/// </summary>
public static class ReplyLockState
{
    public const short Free = 0;
    public const short Waiting = 1;
}
