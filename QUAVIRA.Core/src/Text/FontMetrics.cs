namespace QUAVIRA.Core.Text;

/// <summary>
/// The glyph advances a text font carries in its header, and where a string breaks to fit
/// a width.
/// </summary>
public sealed class FontMetrics(short[] widths, short spacing, short height)
{
    /// <summary>The dialog font's number.</summary>
    public const int DialogFont = 12;

    /// <summary>A glyph's width; 0 past the header's end.</summary>
    public int Width(char c) => (uint)c < widths.Length ? widths[c] : 0;

    /// <summary>Advanced past each letter.</summary>
    public short Spacing => spacing;

    /// <summary>A character cell's height.</summary>
    public short Height => height;

    /// <summary>
    /// The letters from where text begins until its line would run past the width — the
    /// next letter fits while <c>px + width[ch] + spacing &lt;= width</c>.
    /// </summary>
    public int StrMax(string text, int start, int width)
    {
        int count = 0;
        int px = 0;
        // Stops at the string's end or a NUL. Each letter costs its width plus spacing: with
        // widths of 5, spacing 1 and a width of 20, three letters fit (18) and the fourth would
        // reach 24.
        for (int index = start; index < text.Length && text[index] != '\0'; index++)
        {
            px += Width(text[index]) + spacing;
            if (px > width)
            {
                break;
            }

            count++;
        }

        return count;
    }

    /// <summary>A string's pixel width.</summary>
    public int StrWidth(string text)
    {
        int width = 0;
        foreach (char glyph in text)
        {
            // Unlike StrMax, this counts past a NUL, and the last letter keeps its trailing
            // spacing.
            width += Width(glyph) + spacing;
        }

        return width;
    }

    /// <summary>No metrics at all: every letter an advance of zero.</summary>
    public static FontMetrics None { get; } = new([], 0, 0);
}
