using System.Text;

namespace QUAVIRA.Host.Common;

/// <summary>The text a note entry edits: appended to and backspaced, in whole code points
/// (surrogate pairs included), and cut into the lines the window shows.</summary>
internal sealed class NoteText
{
    /// <summary>The sheet's measure: too long a note is no note for the book.</summary>
    int limit;
    readonly StringBuilder _text = new StringBuilder();
    public NoteText(int limit)
    {
        this.limit = limit;
    }
    public string Text => _text.ToString();
    public bool Empty => _text.Length == 0;
    /// <summary>Takes text in, control characters left out, to the measure.</summary>
    public void Insert(string text)
    {
        // The limit counts UTF-16 units, so a surrogate pair needs room for two. A rune that does
        // not fit is skipped, not the end of input: at 9 of 10, a pair is dropped but a following
        // letter still goes in.
        foreach (var rune in text.EnumerateRunes())
            if (!Rune.IsControl(rune) && _text.Length + rune.Utf16SequenceLength <= limit)
                _text.Append(rune.ToString());
    }
    /// <summary>Takes one code point off the end; true when it took one at all.</summary>
    public bool Backspace()
    {
        if (_text.Length == 0)
            return false;
        // A trailing surrogate pair goes as one, so no lone high surrogate is left behind.
        var cut = _text.Length >= 2 && char.IsHighSurrogate(_text[^2]) && char.IsLowSurrogate(_text[^1]) ? 2 : 1;
        _text.Length -= cut;
        return true;
    }
    /// <summary>The text cut to the lines it occupies at this width. The breaks end at the
    /// last space or a full line's width.</summary>
    public static IReadOnlyList<string> Wrap(string text, int maxWidth, Func<string, int> width)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        foreach (var c in text)
        {
            // A line always takes its first character, even one wider than the width. A low
            // surrogate never starts a break, so a pair stays on one line.
            if (line.Length > 0 && width(line.ToString() + c) > maxWidth && !char.IsLowSurrogate(c))
            {
                var cut = line.ToString().LastIndexOf(' ');
                // An overflowing space just ends the line and is dropped. With no space, or only a
                // leading one at 0, the word is cut at full width.
                if (c == ' ' || cut <= 0)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }
                else
                {
                    // Word wrap: with "ab cd" full, an 'e' sends "ab" out and carries "cd" on,
                    // with the space dropped.
                    lines.Add(line.ToString(0, cut));
                    line.Remove(0, cut + 1);
                }
            }
            // Spaces are dropped at the start of every line but the first.
            if (line.Length > 0 || c != ' ' || lines.Count <= 0)
                line.Append(c);
        }
        // The last line is always added, so empty text gives one empty line, never none.
        lines.Add(line.ToString());
        return lines;
    }
    /// <summary>The trailing lines the window has room for, and how many lines stand above
    /// it. The scratch always ends at its _ mark, so a full handful scrolls with the typing.</summary>
    public IReadOnlyList<string> Shown(int maxWidth, int rows, Func<string, int> width, out int above)
    {
        // Each UTF-16 unit above 255 shows as '?', so a surrogate pair shows as "??". The appended
        // cursor makes the last line the one being typed.
        var all = Wrap(new string(Text.Select(c => c < 256 ? c : '?').ToArray()) + "_", maxWidth, width);
        // For example, 7 lines in 5 rows gives above = 2, and only the last 5 are kept.
        above = Math.Max(0, all.Count - rows);
        var kept = new List<string>();
        kept.AddRange(all.Skip(above));
        return kept;
    }
}
