namespace QUAVIRA.Core.Journal;

/// <summary>
/// The journal entries written from conversations.
/// </summary>
public interface IJournalEntries
{
    /// <summary>
    /// The text arrives as raw bytes, not as a string.
    /// </summary>
    void Entry(int member, int talker, int key, int line, byte[] text);
    /// <summary>
    /// The locals are an IEnumerable, which the callee may enumerate more than once.
    /// </summary>
    void GuildmasterEntry(bool on, bool all, int guildmaster, int talker, int line, byte[] text, System.Collections.Generic.IEnumerable<int> locals);
}
