using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Scripts;

/// <summary>
/// One level's guildmaster record, minus the sprite table and what it
/// holds: here the target creature is just its index.
/// </summary>
public sealed class GuildmasterRecord
{
    /// 32 GMFLAG words, signed.
    public const int FlagCount = 32;
    /// <summary>
    /// Matches ONACT's accepted actions, 0 to 7.
    /// </summary>
    public const int HandlerCount = 8;
    /// <summary>
    /// Wait takes back any wait that would bring the queue to this size.
    /// </summary>
    public const int QueueSize = 16;

    /// <summary>
    /// Journal entries go to number Id plus 160.
    /// </summary>
    public int Id;                              // also where the message journal lands
    public short[] Flags
    {
        get;
    } = new short[FlagCount];

    /// The script's dispatch table, one entry per action: a target for the
    /// actions that have handlers, -1 for those that do not.
    public short[] Handlers
    {
        // Action 7 starts at offset 0, so its events run the script from its start until ONACT
        // sets them elsewhere.
        get;
    } = { -1, -1, -1, -1, -1, -1, -1, 0 };

    /// The script walk's own event queue.
    public List<GuildEvent> Events
    {
        get;
    } = [];

    /// Timed waits, with the resume point standing where the machine
    /// stopped.  Each frame looks only at the wait at the front; later
    /// ones wait their turn.
    public List<ScriptWait> Waits
    {
        get;
    } = [];

    /// Cleared each time a script run yields.
    public int YieldMark;

    /// The record's opcode stream and its two bracketed tables.  Empty
    /// until the engine fills it from the level's script resource.
    public DialogueScript Script = new([], ScriptStrings.Empty, ScriptStrings.Empty);
}
