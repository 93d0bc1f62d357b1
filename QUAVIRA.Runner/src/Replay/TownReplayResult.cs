using QUAVIRA.Content.Saves;

namespace QUAVIRA.Runner.Replay;

/// <summary>
/// What replaying the town span through the session found. It holds the screens'
/// replay parts, how often the cache was re-seeded, how many hub steps were skipped,
/// the roster after the span, and the names that were asked.
/// </summary>
public sealed record TownReplayResult(IReadOnlyList<InnReplayPart> Screens, int Reseeded, int HubSkipped, RosterFile Roster, IReadOnlyList<string> Asked);
