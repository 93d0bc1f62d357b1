namespace QUAVIRA.Runner.Replay;

/// <summary>
/// How many of the labelled stand-ins the walked path has reached, by type, and which.
/// <paramref name="reached"/> is the session's view of a method: given its type and
/// member, it says whether the run called it.
/// </summary>
public static class StandInCount
{
    /// <summary>by type: how many of the labelled stand-ins the path has reached, and of how many</summary>
    public static IReadOnlyList<(string Type, int Reached, int Of)> ByType(Func<string, string, bool> reached) =>
        [.. StandInMembers.All.GroupBy(m => m.Type)
                             .Select(g => (g.Key, g.Count(m => reached(m.Type, m.Member)), g.Count()))
                             .OrderByDescending(t => t.Item2).ThenBy(t => t.Key)];

    /// <summary>one line per type the path has reached any of</summary>
    public static string Summary(Func<string, string, bool> reached)
    {
        // Types come most-reached first, ties by full name, and the lines keep that order.
        var by = ByType(reached);
        var text = new System.Text.StringBuilder();
        text.AppendLine($"stand-ins on the path: {by.Sum(t => t.Reached)} of {StandInMembers.All.Count} methods labelled STAND-IN were reached (by type: reached of labelled)");
        // Types with nothing reached get no line, so an untouched run prints only the header. The
        // name is cut after its last '.', and a nested type keeps its '+':
        // "QUAVIRA.Runner.Walk.WalkGame+GameOptions" prints as "WalkGame+GameOptions".
        foreach (var (type, got, of) in by.Where(t => t.Reached > 0))
            text.AppendLine($"  {type[(type.LastIndexOf('.') + 1)..]}: {got} of {of}");
        return text.ToString();
    }

    /// <summary>which labelled stand-ins the session's path has reached</summary>
    public static IEnumerable<string> Names(Func<string, string, bool> reached) =>
        from m in StandInMembers.All where reached(m.Type, m.Member) select m.Type[(m.Type.LastIndexOf('.') + 1)..] + "." + m.Member;
}
