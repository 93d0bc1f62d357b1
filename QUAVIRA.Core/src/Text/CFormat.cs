using System.Text;

namespace QUAVIRA.Core.Text;

/// <summary>
/// printf-style "%d" / "%02d" / "%s" / "%c" formatting of values into a string.
/// </summary>
public static class CFormat
{
    /// <summary>The subset of C's sprintf the game's text formats use: %d, %i, %s, %c with an optional
    /// zero-fill width; any other conversion prints nothing. Arguments are consumed in order as
    /// conversions appear.</summary>
    public static string Sprintf(string format, params object?[] args)
    {
        var sb = new StringBuilder();
        int arg = 0;
        for (int i = 0; i < format.Length; i++)
        {
            char c = format[i];
            // A lone '%' at the end prints as itself.
            if (c != '%' || i + 1 >= format.Length) { sb.Append(c); continue; }
            i++;
            if (format[i] == '%') { sb.Append('%'); continue; }

            // Zero-fill flag and decimal width.
            bool zeroFill = format[i] == '0';
            int width = 0;
            while (i < format.Length && char.IsAsciiDigit(format[i]))
            {
                width = width * 10 + (format[i] - '0');
                i++;
            }
            // A format ending in a flag or width stops there without consuming an argument.
            if (i >= format.Length) break;

            // Missing arguments read as null: empty for %s, 0 for numbers. An unknown conversion
            // still consumes one.
            object? a = arg < args.Length ? args[arg++] : null;
            string s = format[i] switch
            {
                's' => a as string ?? string.Empty,
                'd' or 'i' => Number(a).ToString(System.Globalization.CultureInfo.InvariantCulture),
                'c' => ((char)(byte)Number(a)).ToString(),
                _ => string.Empty,
            };
            // Zero fill keeps the sign first: -5 at width 4 gives -005.
            if (s.Length < width)
                s = zeroFill && s.StartsWith('-')
                    ? "-" + s[1..].PadLeft(width - 1, '0')
                    : s.PadLeft(width, zeroFill ? '0' : ' ');
            sb.Append(s);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only int, short, byte and char convert; anything else counts as 0, and %c keeps the low
    /// byte, so 321 prints 'A'.
    /// </summary>
    private static int Number(object? arg) => arg switch
    {
        int i => i,
        short s => s,
        byte b => b,
        char ch => ch,
        _ => 0,
    };
}
