using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace QUAVIRA.Core.Text;

/// <summary>The dialog log and its formatter: text is wrapped at a pixel width into a ring of fixed-size
/// message and color lines, each line remembering how it joins the one before it. Color codes in the text
/// split a line into colored runs; '@' pauses the wrap and ']' forces a hard break.</summary>
public sealed class DialogLines
{
    public const int Lines = 128;
    public const int LineBytes = 80;
    public const int ColorBytes = 16;

    /// <summary>The wrap width, in font pixels.</summary>
    public const int LineWidth = 408;

    /// <summary>The lines shown at a time.</summary>
    public const int Shown = 4;

    private const byte LineBreak = (byte)'@';
    private const byte PageBreak = (byte)']';
    private const byte Space = (byte)' ';
    private const byte DefaultColor = 1;
    private const byte LastColorCode = 13;

    /// <summary>Returns how many bytes of the text from an offset fit within a pixel width; the host owns
    /// the font.</summary>
    private readonly Func<byte[], int, int, int> _strMax;

    /// <summary>A line's join to the one before it: null where the break was hard, an empty string where
    /// the line was cut, a space where spaces were trimmed at the cut.</summary>
    private readonly string?[] _joins = new string[Lines];

    public DialogLines(Func<byte[], int, int, int> strMax) { _strMax = strMax; Init(); }

    /// <summary>The 80-byte line ring the wrap fills.</summary>
    public byte[] MessageBuffer { get; } = new byte[Lines * 80];

    public byte[] ColorBuffer { get; } = new byte[Lines * 16];

    public int[] Message { get; } = new int[Lines];

    public int[] Color { get; } = new int[Lines];

    /// <summary>The ring slot the newest line lands in; every read rotates from here.</summary>
    public int LineZero { get; set; }

    public void Init()
    {
        LineZero = 0;
        Array.Clear(MessageBuffer);
        Array.Clear(ColorBuffer);
        Array.Clear(_joins);
        Point();
    }

    /// <summary>Points line i at the ring slot i lines behind <see cref="LineZero"/>.</summary>
    private void Point()
    {
        // Message[0] is the newest slot, and higher indices go back in time, wrapping. Example:
        // LineZero 2 gives offsets 160, 80, 0, then 10160.
        int message = LineBytes * LineZero;
        int color = ColorBytes * LineZero;
        for (int i = 0; i < Lines; i++)
        {
            Message[i] = message;
            Color[i] = color;
            message -= LineBytes;
            if (message < 0) message += MessageBuffer.Length;
            color -= ColorBytes;
            if (color < 0) color += ColorBuffer.Length;
        }
    }

    /// <summary>Advances to the next slot and copies the message and color lines in, cutting each at its
    /// slot size; the new line starts with no join.</summary>
    public void Copy(byte[] message, byte[] color)
    {
        // Point must run before writing, since Message[0] and Color[0] become the new slot.
        LineZero = (LineZero + 1) % Lines;
        Point();
        // The cut writes a NUL into the caller's array, leaving 79 message bytes or 15 color bytes
        // so that CCopy's NUL fits the slot.
        if (CLength(message, 0) >= LineBytes) message[LineBytes - 1] = 0;
        if (CLength(color, 0) >= ColorBytes) color[ColorBytes - 1] = 0;
        CCopy(message, MessageBuffer, Message[0]);
        CCopy(color, ColorBuffer, Color[0]);
        _joins[LineZero] = null;
    }

    /// <summary>Wraps the NUL-terminated text from <paramref name="start"/> into lines. Returns the index
    /// after a '@' that paused it, or zero when the text is done.</summary>
    public int Format(byte[] text, int start)
    {
        int index = start;
        if (text[index] == 0) return 0;
        string? join = null;

        do
        {
            // Skipped leading spaces turn a soft join into a space; a hard break stays null.
            while (text[index] == Space) { index++; join = join is null ? null : " "; }
            int fit = _strMax(text, index, LineWidth);
            if (fit < CLength(text, index))
            {
                // Back up to the last space so words are not split. With no space, cut at the fit
                // width.
                for (; fit > 0 && text[index + fit - 1] != Space; fit--) { }
                if (fit <= 0) fit = _strMax(text, index, LineWidth);
            }
            for (int i = 0; i < fit; i++)
            {
                byte c = text[index + i];
                // Setting fit ends the loop, so the first '@' or ']' ends the line. A break at the
                // very start still emits an empty line.
                if (c is LineBreak or PageBreak) fit = i;
            }
            int trimmed = 0;
            // Trailing spaces are left out of the line but skipped in the text, and they make the
            // next line join with a space.
            while (fit > 0 && text[index + fit - 1] == Space) { fit--; trimmed++; }
            (byte[] message, byte[] color) = Runs(text, index, fit);
            Copy(message, color);
            _joins[LineZero] = join;
            index += fit + trimmed;
            join = trimmed > 0 ? " " : string.Empty;

            if (text[index] == PageBreak) { index++; join = null; }
            // A '@' pauses only when text follows it. The next call starts again with a hard join.
            if (text[index] == LineBreak && text[++index] != 0) return index;
        } while (text[index] != 0);
        return 0;
    }

    /// <summary>Splits a piece of text into its plain bytes and its color runs: each color code (1 to 13)
    /// opens a new pair of code and length; text before any code counts to the default color.</summary>
    private static (byte[] Message, byte[] Color) Runs(byte[] text, int off, int fit)
    {
        var message = new byte[fit + 1];
        // There is room for a pair per byte plus the two-byte terminator.
        var color = new byte[2 * fit + 4];
        color[0] = DefaultColor;
        int at = -1;
        int len = 0;
        for (int i = 0; i < fit; i++)
        {
            byte c = text[off + i];
            // Example: bytes 2, 'a', 'b', 3, 'c' give message "abc" and runs 2,2,3,1,0,0. A code
            // right after another leaves a pair of length 0.
            if (c is > 0 and <= LastColorCode) { at++; color[2 * at] = c; color[2 * at + 1] = 0; continue; }
            if (at < 0) at = 0;
            color[2 * at + 1]++;
            message[len++] = c;
        }
        // With no text at all, at stays -1 and this overwrites the default color, leaving no runs.
        color[2 * at + 2] = 0;
        color[2 * at + 3] = 0;
        message[len] = 0;
        return (message, color);
    }

    /// <summary>The line <paramref name="back"/> printed lines behind the newest, with '~' marks removed —
    /// empty for a blank line.</summary>
    public string Text(int back) =>
        StringTable.CString(MessageBuffer[Message[back] .. (Message[back] + LineBytes)], 0).Replace("~", string.Empty);

    /// <summary>The line's colored runs: each color code with the text that followed it, any text past the
    /// stored runs in the default color, '~' marks removed.</summary>
    public IReadOnlyList<(byte Color, string Text)> Parts(int back)
    {
        var runs = new List<(byte, string)>();
        int offset = Message[back];
        int c = Color[back];
        int length = CLength(MessageBuffer[offset .. (offset + LineBytes)], 0);
        int done = 0;
        for (int i = 0; i + 1 < ColorBytes && ColorBuffer[c + i] != 0 && done < length; i += 2)
        {
            // Run lengths are clamped to the stored text, which may be shorter after the cut in
            // Copy.
            int piece = Math.Min(ColorBuffer[c + i + 1], length - done);
            runs.Add((ColorBuffer[c + i], Encoding.Latin1.GetString(MessageBuffer, offset + done, piece).Replace("~", string.Empty)));
            done += piece;
        }
        if (done < length) runs.Add((DefaultColor, Encoding.Latin1.GetString(MessageBuffer, offset + done, length - done).Replace("~", string.Empty)));
        return runs;
    }

    /// <summary>The line's join to the one before it — empty or a space, null for a hard break.</summary>
    public string? Joins(int back) => _joins[Message[back] / LineBytes];

    /// <summary>The lines from <paramref name="first"/> on, grouped so that a line continuing an earlier
    /// one is appended to that one's group, preceded by its join when it has one.</summary>
    public IReadOnlyList<IReadOnlyList<(byte Color, string Text)>> Messages(int first, int count)
    {
        // The range is widened to older lines until one that began after a hard break, so the
        // oldest group is whole.
        int newest = Math.Min(Lines - 1, first + count - 1);
        while (newest + 1 < Lines && Joins(newest) is not null) newest++;
        var banners = new List<List<(byte, string)>>();
        for (int back = newest; back >= first; back--)
        {
            string? join = Joins(back);
            // A null join starts a new group, and the oldest line shown always starts one.
            if (join is null || banners.Count == 0) banners.Add(new(Parts(back)));
            else
            {
                if (join.Length > 0) banners[^1].Add((DefaultColor, join));
                banners[^1].AddRange(Parts(back));
            }
        }
        return banners;
    }

    public static int CLength(byte[] s, int at)
    {
        // Counting stops at the array's end when no NUL is found.
        int n = 0;
        while (at + n < s.Length && s[at + n] != 0) n++;
        return n;
    }

    private static void CCopy(byte[] from, byte[] to, int at)
    {
        // The caller must leave room for n bytes plus the NUL at the offset.
        int n = CLength(from, 0);
        Array.Copy(from, 0, to, at, n);
        to[at + n] = 0;
    }

    /// <summary>A NUL-terminated copy of a host string.</summary>
    public static byte[] Bytes(string text)
    {
        // The extra byte stays 0 as the terminator.
        byte[] result = new byte[text.Length + 1];
        Encoding.Latin1.GetBytes(text, 0, text.Length, result, 0);
        return result;
    }
}
