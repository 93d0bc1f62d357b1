using System.Globalization;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Runner.Replay;

/// <summary>One turn of the recorded town visit, each column as named in the
/// recording's own header line. <paramref name="Turn"/> and the frames are plain
/// columns; <paramref name="Values"/> holds the rest for a consumer to read by name,
/// so the reader never needs to know which columns exist until a test compares one.</summary>
public sealed record RecordedScreenTurn(
    int Turn, int AfterFrame, long TimeMs, IReadOnlyDictionary<string, string> Values)
{
    // The group the "groups" column holds the party count in.
    const int PartyGroup = 4;

    /// <summary>The column as the decimal number the recorder wrote.</summary>
    public int Number(string column) => int.Parse(Values[column], CultureInfo.InvariantCulture);

    /// <summary>Element <paramref name="index"/> of a column that packs two or more
    /// numbers into one comma-separated cell.</summary>
    public int Number(string column, int index) =>
        int.Parse(Values[column].Split(',')[index], CultureInfo.InvariantCulture);

    /// <summary>Where the pointer was when this turn was fed — what TownHub's own
    /// entry was called with.</summary>
    public ScreenPointer Pointer => new(Number("mx"), Number("my"), (ScreenButtons)(byte)Number("btn"));

    /// <summary>The arm TownHub chose from that pointer.</summary>
    public int Hook => Number("hook");

    /// <summary>One originated request's mask, as the store wrote it; <see langword="null"/>
    /// when the turn issued none.</summary>
    public string Request(string name)
    {
        // A recording without a "req" column gives no requests for any name, the same as a turn
        // that issued none.
        if (!Values.TryGetValue("req", out var all))
            return null;
        // The cell holds space-separated name=mask pairs.
        foreach (var part in all.Split(' '))
        {
            int equals = part.IndexOf('=');
            // The whole text before '=' must equal the name, so a name that is only a prefix of
            // another never matches. A part with no '=' or starting with '=' is skipped.
            if (equals > 0 && part.AsSpan(0, equals).SequenceEqual(name))
                return part[(equals + 1)..];
        }
        return null;
    }

    /// <summary>How many members the pool held this turn — the binding's party count.</summary>
    public int PartyCount => int.Parse(
        Values["groups"].Split(',')[PartyGroup].Split('+')[1], CultureInfo.InvariantCulture);
}

/// <summary>The town-visit turns the recorder wrote.</summary>
public static class RecordedScreens
{
    /// <summary>The first town-visit recording.</summary>
    public const string File = "baseline-screen.tsv";
    /// <summary>
    /// Each log pairs with the recording of the same stem; its first-frame line sets that
    /// recording's time origin.
    /// </summary>
    public const string LogFile = "baseline-screen.log";

    /// <summary>The second town-visit recording.</summary>
    public const string File2 = "baseline-screen-v2.tsv";
    public const string LogFile2 = "baseline-screen-v2.log";

    /// <summary>The third town-visit recording.</summary>
    public const string File3 = "baseline-screen-v3.tsv";
    public const string LogFile3 = "baseline-screen-v3.log";

    /// <summary>The stage numbers the recorder wrote, by name.</summary>
    public const int TownHub = 2, World = 0, FirstBook = 3;

    /// <summary>The newest recording this runner ships, and the log that dates its
    /// clock — <see langword="null"/> when no pair is present, which lets a caller
    /// skip the check rather than fail where the recording was never checked in.
    /// Tried newest first.</summary>
    public static IReadOnlyList<RecordedScreenTurn> Load(Func<string, string[]> lines)
    {
        // A recording is only used together with its log. A newer file present without its log
        // falls through to an older pair.
        foreach (var (turns, clock) in new[] { (File3, LogFile3), (File2, LogFile2), (File, LogFile) })
        {
            string[] text = lines(turns);
            if (text != null)
            {
                string[] log = lines(clock);
                if (log != null)
                    return Parse(text, log);
            }
        }
        return null;
    }
    /// <summary>
    /// The log line that carries the origin: the text after this mark, up to the first space, is
    /// read as a whole number.
    /// </summary>
    const string FirstFrameMark = "trace: first frame at ";

    /// <param name="lines">The recording: a header line starting '#' that names the
    /// columns, then one tab-separated turn per line.</param>
    /// <param name="log">The recording's log, which says when frame one happened — the
    /// store's clock is offset by that time, so it has to be removed before a recorded
    /// time can be compared with a replayed one.</param>
    public static IReadOnlyList<RecordedScreenTurn> Parse(string[] lines, string[] log)
    {
        // With no such line the origin is 0 and times stay as written. For example, "first frame
        // at 1500" with a time cell of 1620 gives 120.
        string start = log.FirstOrDefault(l => l.StartsWith(FirstFrameMark, StringComparison.Ordinal));
        long origin = start == null
            ? 0
            : long.Parse(start[FirstFrameMark.Length..].Split(' ')[0], CultureInfo.InvariantCulture);

        // An empty file or a file without a header is rejected rather than read as turns with no
        // names.
        if (lines.Length == 0 || !lines[0].StartsWith('#'))
            throw new InvalidDataException("baseline-screen.tsv: no header line");
        // Every leading '#' is dropped, so the first column's name is whatever follows them.
        string[] names = lines[0].TrimStart('#').Split('\t');

        var turns = new List<RecordedScreenTurn>();
        // Blank lines are skipped, so a trailing newline never counts as a short row.
        foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
        {
            string[] cells = line.Split('\t');
            // Zip would silently drop the extra cells or the missing names, so a width mismatch
            // throws instead.
            if (cells.Length != names.Length)
                throw new InvalidDataException(
                    $"{File}: a line of {cells.Length} columns under a header of {names.Length}");
            // A header that names one column twice makes ToDictionary throw.
            var values = names.Zip(cells).ToDictionary(p => p.First, p => p.Second);
            // Turn is always the first cell whatever its name. The "frame" and "time" columns must
            // exist, or the lookup throws.
            turns.Add(new RecordedScreenTurn(
                int.Parse(cells[0], CultureInfo.InvariantCulture),
                int.Parse(values["frame"], CultureInfo.InvariantCulture),
                long.Parse(values["time"], CultureInfo.InvariantCulture) - origin,
                values));
        }
        return turns;
    }

    /// <summary>What a TownHub reports after a turn, in the same printable forms the
    /// recorder uses for the corresponding cells.</summary>
    public static string[] Of(TownHub hub)
    {
        var view = hub.View;
        // These codes are the four characters the recorded region decodes to. Any other region
        // prints "NULL".
        string region = view.Region switch
        {
            TownRegion.Left => "LEFT", TownRegion.Middle => "MIDL",
            TownRegion.Right => "RIGH", _ => "NULL",
        };
        // Other kinds print "-", the same text a zero code gives on the recorded side.
        string kind = view.Spot.Kind switch
        {
            TownSpotKind.Shop => "SHOP", TownSpotKind.Gate => "GATE", _ => "-",
        };
        // Each field prints as left,top,right,bottom,argument, and fields are joined with ';' to
        // match the "fields" cell.
        var fields = hub.Layout.Fields.Select(f =>
            $"{f.Area.Left},{f.Area.Top},{f.Area.Right},{f.Area.Bottom},{f.Argument}");
        // The order must match Of(RecordedScreenTurn) and Compared element for element, or parts
        // are compared against the wrong cells.
        return new[]
        {
            hub.Field.ToString(CultureInfo.InvariantCulture),
            view.Frame.ToString(CultureInfo.InvariantCulture),
            view.PreviousFrame.ToString(CultureInfo.InvariantCulture),
            region,
            $"{kind} {view.Spot.Number} {view.Spot.MapValue:x4}",
            hub.PointerKind.ToString(CultureInfo.InvariantCulture),
            hub.ScrollCommand.ToString(CultureInfo.InvariantCulture),
            ((int)hub.Stage).ToString(CultureInfo.InvariantCulture),
            hub.Selected.ToString(CultureInfo.InvariantCulture),
            hub.SpokeEntry.ToString(CultureInfo.InvariantCulture),
            string.Join(";", fields),
            string.Join("|", hub.Lines),
        };
    }

    /// <summary>The same reading from the recording's own cells. The region and
    /// spot type were written as four-character codes in hex, so they are
    /// renamed here rather than asking a caller to know that encoding.</summary>
    public static string[] Of(RecordedScreenTurn turn)
    {
        var v = turn.Values;
        // Same order as Of(TownHub) and Compared.
        return new[]
        {
            v["fld"], v["frm"], v["prev"],
            FourCharacters(v["reg"]),
            $"{FourCharacters(v["typ"])} {v["val"]} {v["mask"]}",
            v["hubptr"], v["cmd"], v["gs"], v["con"], v["entry"],
            v["fields"], v["text"],
        };
    }

    /// <summary>A four-character code, as four characters or '-' when it is zero.</summary>
    static string FourCharacters(string hex)
    {
        // Plain hex digits without a prefix; more than eight digits overflow and throw. For
        // example, 4C454654 reads most significant byte first as "LEFT".
        uint code = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return code == 0
            ? "-"
            : new string(new[] { 24, 16, 8, 0 }
                .Select(shift => (char)((code >> shift) & 0xff))
                .ToArray());
    }

    /// <summary>The names of the compared cells, in the order both readings list them.</summary>
    public static IReadOnlyList<string> Compared { get; } = new[]
        { "field", "frame", "redraw", "region", "spot", "pointer", "scroll", "stage",
          "member", "entry", "layout", "text" };
}

/// <summary>One part of one screen: how many turns held it, which is the only claim a
/// test makes about it — the same value at every turn is what "consistent" means.
/// <paramref name="FirstDifference"/> is printed when the held count falls short.</summary>
public sealed record ScreenPartResult(string Part, int Held, int Equal, string FirstDifference);

/// <summary>One town visit as the recording bounds it: the turns up to the first whose
/// stage is not the town hub's.</summary>
public sealed record TownVisitResult(
    int AfterFrame, int Turns, int PartyCount, IReadOnlyList<ScreenPartResult> Parts)
{
    /// <summary>True when every part held for every turn — the result a test asserts.</summary>
    public bool AllHeld => Parts.All(p => p.Equal == Turns);
}
