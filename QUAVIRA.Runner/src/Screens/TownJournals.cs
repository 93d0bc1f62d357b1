using QUAVIRA.Content.Journal;
using QUAVIRA.Core.Screens;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// The journal files of the party that is going out, one roster slot each, over the folder the running game
/// keeps its game-specific files in. This is <see cref="JournalFiles.OpenAll"/> and
/// <see cref="JournalFiles.CloseAll"/> composed over a <see cref="FolderJournals"/>, as the game does this
/// pair of calls from the screen on either side of its own.
/// </summary>
internal sealed class TownJournals(Func<WorkingFiles> folder)
{
    /// <summary>
    /// Every JournalFiles built by Files() shares this state, so a Close works on what an earlier
    /// Open left in it.
    /// </summary>
    private readonly JournalState _state = new();

    public JournalEntries Open(TownParty party)
    {
        var files = Files();

        // A member with no record is opened with roster slot -1.
        files.OpenAll(party.Order.Select(member => (member, party.Records[member]?.RosterSlot ?? -1)));

        return new JournalEntries(_state, files);
    }

    public void Close(TownParty party)
    {
        Files().CloseAll(party.Order);
    }

    private JournalFiles Files()
    {
        return new JournalFiles(_state, new FolderJournals(folder));
    }
}
