/*
 * Records replay outcomes: per-screen part results, plus creation counts, the roster, the party
 * and a Left flag.
 */
using System.Collections.Generic;
using System.Linq;

using QUAVIRA.Content.Saves;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Runner.Replay;

public sealed record InnReplayPart(
    string Screen, int Turns, IReadOnlyList<ScreenPartResult> Parts)
{
    /// <summary>
    /// True only if every part other than "seed" has Equal equal to Turns; with no such parts it is
    /// true.
    /// </summary>
    public bool AllHeld => Parts.Where(p => p.Part != "seed").All(p => p.Equal == Turns);
}

public sealed record InnReplayResult(
    IReadOnlyList<InnReplayPart> Screens,
    int Creations,
    int Created,
    int Reseeded,
    RosterFile Roster,
    TownParty Party,
    bool Left);
