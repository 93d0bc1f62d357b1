using QUAVIRA.Recording.Marks;
// The recording's moment a mark was made at: the walk, its frame and the frame's hash (SessionRecorder.Position).
using Tick = (int Walk, long Frame, ulong Hash);

namespace QUAVIRA.Host.Common;

/// <summary>One spot on the glitch being marked: where it was put and what is there.</summary>
internal readonly record struct DraftSpot(int WindowX, int WindowY, int ScreenX, int ScreenY, PointFacts Facts);

/// <summary>A glitch being marked: where you are, so you stay, and up to five spots and
/// what is wrong. Held aside, the game waits; Escape drops it, Enter writes it.</summary>
internal sealed class MarkDraft
{
    public const int NoteLimit = 600;
    public const int BoxWidth = 440;
    public const int NoteRows = 4;
    private const int CrossReach = 8;

    public MarkDraft(Tick at, (int Width, int Height, byte[] Rgba)? picture, string? camera, string screen, string renderer, (int W, int H) window, IMarkSurface surface)
    {
        At = at;
        Picture = picture;
        Camera = camera;
        Screen = screen;
        Renderer = renderer;
        Window = window;
        Surface = surface;
        Note = new NoteText(NoteLimit);
    }

    public Tick At { get; }
    public (int Width, int Height, byte[] Rgba)? Picture { get; }
    public string? Camera { get; }
    public string Screen { get; }
    public string Renderer { get; }
    public (int W, int H) Window { get; }
    public IMarkSurface Surface { get; }
    public List<DraftSpot> Spots { get; } = [];
    public NoteText Note { get; }

    /// <summary>What your typing did: typing, or the key that closes the draft.</summary>
    public MarkOutcome Key(char key)
        => (key, Spots.Count > 0 || !Note.Empty) switch
        {
            ('\r', true) => MarkOutcome.Added,
            (_, _) when key == '\b' => BackSpace(),
            (_, _) when key == (char)27 => MarkOutcome.Dropped,
            _ => MarkOutcome.Going,
        };

    /// <summary>Backspace removes a character of the note; in an empty note it takes back
    /// the last spot, so a misplaced spot can be removed without dropping the mark.</summary>
    private MarkOutcome BackSpace()
    {
        // A spot goes only when Note.Backspace answers false and a spot is left, so one press
        // never removes both a character and a spot.
        if (Note.Backspace() || Spots.Count == 0) return MarkOutcome.Going;
        Spots.RemoveAt(Spots.Count - 1);
        Console.WriteLine($"mark: the last spot is removed ({Spots.Count} left)");
        return MarkOutcome.Going;
    }

    public void Type(string text) => Note.Insert(text);

    public void AddSpot((int X, int Y) cursor, int pick)
    {
        var screen = Surface.ScreenPoint(cursor);
        // The window pixel is kept beside the screen point, and the facts are taken at the screen
        // point with the caller's pick.
        Spots.Add(new DraftSpot(cursor.X, cursor.Y, screen.X, screen.Y, Surface.FactsAt(screen, pick)));
        // The console line shows at most the first three fact lines.
        Console.WriteLine($"mark: spot {Spots.Count} at {screen.X},{screen.Y}: {string.Join(" | ", Spots[^1].Facts.Lines().Take(3))}");
    }

    /// <summary>Right click at a cross takes that spot back; true when one was there.</summary>
    public bool RemoveSpotAt((int X, int Y) cursor)
    {
        var point = Surface.ScreenPoint(cursor);
        // Distance is the larger of the x and y gaps in screen pixels, so the reach is a 17x17
        // square around each cross. The nearest spot wins, and on a tie the later-added spot goes.
        // The cast to int? makes no match come out as null rather than index 0.
        var near = Spots.Select((s, i) => (i, d: Math.Max(Math.Abs(s.ScreenX - point.X), Math.Abs(s.ScreenY - point.Y)))).Where(s => s.d <= CrossReach)
            .OrderBy(s => s.d).ThenByDescending(s => s.i).Select(s => (int?)s.i).FirstOrDefault();
        if (near is not { } found) return false;
        Spots.RemoveAt(found);
        Console.WriteLine($"mark: spot {found + 1} is removed ({Spots.Count} left)");
        return true;
    }

    /// <summary>The lines the box shows, whatever the shape: what you can do, then the
    /// note - the tail of it, with a note the room will not hold showing as an in-box
    /// count of what is above.</summary>
    public IReadOnlyList<string> BoxLines(Func<string, int> width)
    {
        var lines = new List<string>();
        foreach (var hint in new[] { "Marking a glitch (the game waits)", "Click the spot; click again to add spots",
            "Right click a cross removes that spot; Backspace in an empty note removes the last spot",
            $"Enter adds the mark ({Spots.Count} spot(s)), Escape drops it" })
            lines.AddRange(NoteText.Wrap(hint, BoxWidth, width));
        var shown = Note.Shown(BoxWidth, NoteRows, width, out var hidden);
        // hidden counts the note lines scrolled out above the shown tail.
        lines.Add(hidden > 0 ? $"Type what is wrong ({hidden} line(s) above):" : "Type what is wrong:");
        lines.AddRange(shown);
        // Blank rows pad the note to NoteRows, so the box keeps one height while typing; one shown
        // line adds three blanks.
        lines.AddRange(Enumerable.Repeat("", Math.Max(0, NoteRows - shown.Count)));
        return lines;
    }
}
