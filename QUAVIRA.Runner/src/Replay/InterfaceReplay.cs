using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Runner.Replay;

/// <summary>
/// Of the recorded cursor positions, by frame.
/// </summary>
public sealed class RecordedCursor
{
    public const string File = "baseline-cursor.tsv";

    /// <param name="frame">One frame's number.</param>
    /// <returns>Of that frame's cursor position, none when the frame has none.</returns>
    public (short X, short Y)? At(int frame)
        => _byFrame.TryGetValue(frame, out var at) ? at : null;

    /// <summary>Of the positions file's lines, null when there is no file.</summary>
    public static RecordedCursor? Parse(string[]? lines)
    {
        if (lines is null)
            return null;
        var cursor = new RecordedCursor();
        foreach (var row in lines)
        {
            var part = row.Split('\t');
            // Rows with fewer than four columns or a non-numeric frame are skipped. The second
            // column is ignored, and a later row for the same frame replaces an earlier one.
            if (part.Length >= 4 && int.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int frame))
                cursor._byFrame[frame] = (short.Parse(part[2], CultureInfo.InvariantCulture), short.Parse(part[3], CultureInfo.InvariantCulture));
        }

        return cursor;
    }

    private readonly Dictionary<int, (short X, short Y)> _byFrame = [];
}

/// <summary>
/// One comparison of a screen's recorded turns: per compared part, how many turns it held from
/// the start, how many it equalled, and where it first differed.
/// </summary>
public sealed class InterfaceComparison
{
    private readonly int[] _held, _equal;
    private readonly string?[] _first;

    public InterfaceComparison(params string[] compared)
    {
        Compared = compared;
        _held = new int[compared.Length];
        _equal = new int[compared.Length];
        _first = new string?[compared.Length];
    }

    /// <summary>
    /// The order follows the strings of the layout overload of Add.
    /// </summary>
    public static string[] WorldParts => ["pick", "layout", "steered", "ready"];

    public static string[] SheetParts => ["pick", "layout", "member", "ready", "held", "book"];

    public IReadOnlyList<string> Compared { get; }

    public int Turns { get; private set; }

    public void Add(int pick, ScreenLayout layout, int steered, IReadOnlyList<int> readyModes, RecordedScreenTurn turn) =>
        Add([pick.ToString(CultureInfo.InvariantCulture), Fields(layout), steered.ToString(CultureInfo.InvariantCulture), string.Join(",", readyModes)],
            [turn.Values["mouse"], turn.Values["fields"], turn.Values["aop"], turn.Values["rdy"]], turn);

    public void Add(string[] mine, string[] theirs, RecordedScreenTurn turn)
    {
        for (int i = 0; i < mine.Length; i++)
        {
            if (mine[i] == theirs[i])
            {
                _equal[i]++;
                // A part stops counting toward held at its first difference. Equal, differ, equal
                // gives held 1 and equal 2.
                _held[i] += _first[i] is null ? 1 : 0;
            }
            else
                _first[i] ??= $"turn {turn.Turn} (frame {turn.AfterFrame}): {Difference(theirs[i], mine[i])}";
        }

        Turns++;
    }

    /// <summary>
    /// Of a difference: the two values, or for field tables the first field that differs.
    /// </summary>
    private static string Difference(string theirs, string mine)
    {
        // A value holding a semicolon is read as a field table.
        if (!theirs.Contains(';') && !mine.Contains(';'))
            return "original " + theirs + ", product " + mine;
        string[] original = theirs.Split(';'), product = mine.Split(';');
        int i = 0;
        while (i < original.Length && i < product.Length && original[i] == product[i])
            i++;
        // The field is numbered from 1, and "none" stands for the side that ran out first.
        return $"field {i + 1}: original {(i < original.Length ? original[i] : "none")}, product {(i < product.Length ? product[i] : "none")} ({original.Length} and {product.Length} fields)";
    }

    public static string Fields(ScreenLayout layout) =>
        string.Join(";", layout.Fields.Select(f => $"{f.Area.Left},{f.Area.Top},{f.Area.Right},{f.Area.Bottom},{f.Argument}"));

    /// <summary>
    /// A negative field marks a pointer that was not clicked, so 3 becomes -3. Field 0 keeps no
    /// sign.
    /// </summary>
    public static int Signed(int field, ScreenPointer pointer) => pointer.Clicked ? field : -field;

    public IReadOnlyList<ScreenPartResult> Results =>
        [.. Compared.Select((p, i) => new ScreenPartResult(p, _held[i], _equal[i], _first[i] ?? ""))];

    public IEnumerable<string> Report() => Results.Select(part =>
        $"  {part.Part,-8} held {part.Held,5}, equal on {part.Equal,5} of {Turns} turns{(part.FirstDifference.Length > 0 ? "; first difference at " + part.FirstDifference : "")}");
}

/// <summary>
/// Of the recorded mouse positions, by line.
/// </summary>
public sealed class RecordedMouse
{
    public const string File = "baseline-mouse.tsv";

    /// <param name="line">One line's number.</param>
    /// <returns>Of that line's stated positions (none when the line has none).</returns>
    public IReadOnlyList<(int X, int Y)> After(int line)
        => _byLine.TryGetValue(line, out var list) ? list : [];

    /// <summary>Of the positions file's lines, null when there is no file.</summary>
    public static RecordedMouse? Parse(string[]? lines)
    {
        if (lines is null)
            return null;
        var mouse = new RecordedMouse();
        foreach (var row in lines)
        {
            var part = row.Split('\t');
            // Unlike the cursor file, a row here must carry a numeric line number, or parsing
            // throws.
            if (part.Length >= 4)
            {
                int line = int.Parse(part[0], System.Globalization.CultureInfo.InvariantCulture);
                if (!mouse._byLine.TryGetValue(line, out var list))
                    mouse._byLine[line] = list = [];
                // One line may hold several positions, kept in file order.
                list.Add((int.Parse(part[2], System.Globalization.CultureInfo.InvariantCulture),
                    int.Parse(part[3], System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        return mouse;
    }

    private readonly Dictionary<int, List<(int X, int Y)>> _byLine = [];
}
