using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>A status text box: the wrapped body of the last queued text, kept up to 32
/// lines, 12 shown. A new text replaces the old one: the old ends first, then the new
/// is laid out on the next turn.</summary>
public sealed class StatText
{
    /// <summary>Lines kept per text and lines shown.</summary>
    public const int Kept = 32, Shown = 12;

    /// <summary>Pixel width the body is laid out to.</summary>
    public const int Width = 376;

    /// <summary>How long a pressed arrow holds before the box ends.</summary>
    public const int PressMs = 300;

    private const int NotLaidOut = -1;
    private const int LaidOut = 0;

    private FontMetrics _font;
    private readonly string?[] _lines;
    private string? _queued;
    private int _status;                            // -1 not laid out yet, 0 laid out
    private int _next, _press;                      // append index; press timer

    public StatText(FontMetrics font)
    {
        _font = font;
        _lines = new string[Kept];
        _status = -1;
    }

    /// <summary>A text has been laid out and the box shows its lines.</summary>
    public bool Active { get; private set; }
    public bool Queued => _queued != null;

    public bool Pressed => _press != 0;

    /// <summary>The shown lines of the last wrapped body, empty when inactive.</summary>
    public IReadOnlyList<string> Lines => Active
        ? [.. _lines.Take(Shown).Select(l => l ?? "")] : [];

    /// <summary>Queue a body; one already there ends first and the new one wraps on the
    /// next turn.</summary>
    public void Queue(string text)
    {
        if (_queued != null)
        {
            // Pop runs first so that Clear sees no queued text and turns the box off.
            Pop();
            Clear();
        }
        _queued = text;
        // Wrapping waits for the next Turn, which also tells the caller the frame changed.
        _status = -1;
    }

    /// <summary>An arrow button on the box was pressed.</summary>
    public void Press() => _press = PressMs;

    /// <summary>One turn: wrap a fresh body, hold a pressed timer, or end the box once it
    /// runs out. True when the frame shows change.</summary>
    public bool Turn(int elapsedMs)
    {
        if (_queued == null) return false;
        if (_status == -1)                            // wrap the queued text
        {
            // Each queued text is wrapped once; after this only the press timer matters.
            Format(_queued);
            _status = 0;
            return true;
        }
        // Without a press the box stays up until another text replaces it.
        if (_press == 0) return false;
        if (_press <= elapsedMs)
        {
            // Once the press time has run out, the text is dropped and the box is emptied and
            // turned off.
            Pop();
            Clear();
            Active = false;
            _press = 0;
            return true;
        }
        _press -= elapsedMs;
        return false;
    }

    private void Pop()
    {
        _queued = null;
        _status = -1;
    }

    private void Clear()
    {
        _next = 0;
        Array.Clear(_lines);
        if (_queued == null) Active = false;
        _press = 0;
    }

    private void Format(string text)
    {
        int seg = 0;
        while (seg < text.Length)
        {
            while (seg < text.Length && text[seg] == ' ') seg++;                 // leading spaces skipped
            // As many characters as fit the width, broken back to a space; a single
            // word wider than the line is cut where it no longer fits.
            int length = _font.StrMax(text, seg, Width);
            if (length < text.Length - seg)
            {
                while (length > 0 && text[seg + length - 1] != ' ') length--;
                // A word wider than the line is cut at the width, at least one character so the
                // loop moves on.
                if (length == 0) length = Math.Max(1, _font.StrMax(text, seg, Width));
            }
            // '@' and ']' end the line early.
            for (int i = 0; i < length; i++)
                if (text[seg + i] is '@' or ']')
                    length = i;
            int trailing = 0;
            while (length > 0 && text[seg + length - 1] == ' ')
            {
                length--;
                trailing++;
            }
            Active = true;
            _lines[_next] = text.Substring(seg, length);
            // Past 31, further lines overwrite the last slot instead of running off the array.
            _next = Math.Min(_next + 1, 31);
            // Trailing spaces are stepped over, not kept in the line.
            seg += length + trailing;
            // One '@' and then one ']' are consumed after a line, in that order.
            if (seg < text.Length && text[seg] == '@') seg++;
            if (seg < text.Length && text[seg] == ']') seg++;
        }
    }
}
