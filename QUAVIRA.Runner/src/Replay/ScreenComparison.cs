using QUAVIRA.Core.Screens;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Runner.Replay;

/// <summary>Counts, part by part, how many turns of a visit the product's hub
/// agreed with the recording.</summary>
public sealed class ScreenComparison
{
    /// <summary>One number per compared part for each of the two counts a test reads.</summary>
    readonly int[] _held = new int[RecordedScreens.Compared.Count];
    /// <summary>
    /// _equal counts every matching turn. _held counts only the matches before the first miss.
    /// </summary>
    readonly int[] _equal = new int[RecordedScreens.Compared.Count];
    /// <summary>
    /// Holds only the first mismatch of each part; later misses never overwrite it.
    /// </summary>
    readonly string[] _first = new string[RecordedScreens.Compared.Count];
    public int Turns { get; private set; }

    /// <summary>Compares this product turn with the recording of the same turn.</summary>
    public void Add(TownHub hub, RecordedScreenTurn turn)
    {
        // Both arrays have one entry per name in Compared, in the same order.
        string[] mine = RecordedScreens.Of(hub), theirs = RecordedScreens.Of(turn);
        for (int part = 0; part < mine.Length; part++)
        {
            if (mine[part] == theirs[part])
            {
                _equal[part]++;
                // Once a miss is recorded, held stops growing. For example, match, match, miss,
                // match gives held 2 and equal 3.
                _held[part] += _first[part] == null ? 1 : 0;
            }
            else
                _first[part] ??= $"turn {turn.Turn}: original {theirs[part]}, product {mine[part]}";
        }
        Turns++;
    }

    /// <summary>Every compared part, held or not, with the first miss printed beside
    /// its counts.</summary>
    public IReadOnlyList<ScreenPartResult> Results =>
        [.. RecordedScreens.Compared.Select((part, i) =>
            new ScreenPartResult(part, _held[i], _equal[i], _first[i] ?? ""))];
}

/// <summary>Runs a recorded run of town visits turn by turn through the product's
/// screen code — one hub per visit — counting for each part how many of those turns
/// it held for.</summary>
public static class TownVisitReplay
{
    /// <summary>The party a recording implies: the recorded member count, each place
    /// holding the member of the same number, named from the names given.</summary>
    sealed class RecordedParty(int count, IReadOnlyList<string> names) : ITownParty
    {
        public int Count => count;
        public bool HasWarship => false;
        /// <summary>
        /// Place n always holds member n.
        /// </summary>
        public int Member(int place) => place;

        /// <summary>
        /// A member beyond the given names shows an empty name.
        /// </summary>
        public string Name(int member) => member < names.Count ? names[member] : "";
        public bool CanLead(int member) => true;
    }

    /// <param name="turns">Every recorded turn, in order.</param>
    /// <param name="content">The Town binding both runtimes read from the one product file.</param>
    /// <param name="memberNames">The member at every place — the one part of a member this
    /// recording does not carry that the screen shows.</param>
    public static IReadOnlyList<TownVisitResult> Run(
        IReadOnlyList<RecordedScreenTurn> turns, TownContent content,
        IReadOnlyList<string> memberNames)
    {
        // One view for the whole run, seeded with the start frame.
        var view = new TownView(content.Tables.StartFrame);

        var results = new List<TownVisitResult>();
        foreach (var visit in Visits(turns))
        {
            // The party's count is the one the visit's first turn recorded.
            var party = new RecordedParty(visit[0].PartyCount, memberNames);

            // The confirmation reads the turn being fed, which is switched just
            // before each turn is fed.
            RecordedScreenTurn turn = null;
            // The town number comes from the visit's first turn. The delegate reads `turn`, so it
            // must only run once `turn` is assigned, that is, during a Turn call.
            var hub = new TownScreen(content, visit[0].Number("town"), view, party,
                _ => turn.Number("gs") == 0, null);

            // A fresh comparison per visit, so the counts never mix visits.
            var comparison = new ScreenComparison();
            foreach (var step in visit)
            {
                // This must come before Turn so the confirmation reads this step's stage.
                turn = step;
                hub.Hub.Turn(step.Pointer, step.Number("ms"));
                // The screen is read only after the turn is fed.
                comparison.Add(hub.Hub, step);
            }
            results.Add(new TownVisitResult(visit[0].AfterFrame, visit.Count, party.Count, comparison.Results));
        }
        return results;
    }

    /// <summary>The recording's turns cut into the visits the stage column marks —
    /// a row ends a visit exactly when its stage is not the town hub's.</summary>
    public static IReadOnlyList<IReadOnlyList<RecordedScreenTurn>> Visits(
        IReadOnlyList<RecordedScreenTurn> turns)
    {
        // The row that leaves the hub closes its visit and belongs to it. For example, stages
        // 2,2,0,2 give [2,2,0] and [2].
        var visits = new List<IReadOnlyList<RecordedScreenTurn>>();
        var current = new List<RecordedScreenTurn>();
        foreach (var turn in turns)
        {
            current.Add(turn);
            if (turn.Number("gs") != RecordedScreens.TownHub)
            {
                visits.Add(current);
                // A new list rather than Clear, because the previous one is already stored in
                // visits.
                current = [];
            }
        }
        // A trailing visit with no leaving row is still kept; empty input gives no visits.
        if (current.Count > 0) visits.Add(current);
        return visits;
    }
}
