using System.Globalization;

namespace QUAVIRA.Recording.Marks;

/// <summary>What is under a mark — the point always, the picked record where one lies there, enough
/// to *say* where the figure stands: load, record, place, light. <see cref="Nothing"/> is a mark
/// taken on empty ground or sky.</summary>
/// <param name="Kind">What the pick found: figure, prop, sign, ground …; <c>nothing</c> on empty ground.</param>
/// <param name="Pick">The point's hit tag, or <c>-1</c> on empty ground.</param>
/// <param name="Tag">The picked record's id, or empty.</param>
/// <param name="Name">Its name, or empty.</param>
/// <param name="File">The load the figure stood in; empty where it lies in the world.</param>
/// <param name="Costume">Its costume, where there is one.</param>
/// <param name="Record">The picked record holder's path within its file, or empty.</param>
/// <param name="Place">Where the record lies; empty where none applies.</param>
/// <param name="Light">The light falling on the figure; empty where there is no light to report.</param>
/// <param name="Interface">On the interface: which control bears the mark and what it does; empty in
/// the world.</param>
public sealed record PointFacts(string Kind, int Pick, string Tag, string Name, string File, string Costume, string Record, string Place, string Light, string Interface)
{
    /// <summary>A mark taken on empty ground or sky.</summary>
    public static PointFacts Nothing { get; } = new("nothing (sky or ground)", -1, "", "", "", "", "", "", "", "");

    /// <summary>Whatever is true of the mark — on the interface the control that bears it, else the
    /// picked record's kind and name, then the file, costume, record, place, light and pick — each
    /// in its own short line.</summary>
    public IReadOnlyList<string> Lines()
    {
        var lines = new List<string>();
        if (Interface.Length > 0)
        {
            // Every part after the first gets its own line, indented two spaces, so "Button; opens
            // map" gives "interface: Button" then "  opens map".
            var parts = Interface.Split("; ");
            lines.Add($"interface: {parts[0]}");
            lines.AddRange(parts.Skip(1).Select(p => $"  {p}"));
        }
        // On the interface the control stands in for the kind line, so Nothing yields only
        // "nothing (sky or ground)".
        if (Interface.Length == 0) lines.Add($"{Kind}{(Name.Length > 0 ? $": {Name}" : "")}");
        Add(lines, "file", File);
        Add(lines, "costume", Costume);
        Add(lines, "record", Record);
        Add(lines, "at", Place);
        Add(lines, "light", Light);
        // The pick prints as eight hex digits, so 255 reads "pick 000000FF". A tag with Pick -1
        // prints "FFFFFFFF".
        if (Pick >= 0 || Tag.Length > 0) lines.Add($"pick {Pick.ToString("X8", CultureInfo.InvariantCulture)}{(Tag.Length > 0 ? $", tag {Tag}" : "")}");
        return lines;
    }

    /// <summary>
    /// Empty values add no line at all, so absent facts leave no blank labels.
    /// </summary>
    private static void Add(List<string> lines, string label, string value)
    {
        if (value.Length > 0) lines.Add($"{label}: {value}");
    }
}
