using System.Globalization;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>Body box from FRAME_CREATED (gameimports.js:2746).</summary>
internal sealed record BodyBox(int X, int Y, int Width, int Height);

/// <summary>Explicit tooltip skin (gameimports.js:2415, 2917).</summary>
internal sealed record TooltipStyle(
    string Font,
    string Fill = "D5D2D5",
    string Ink = "000000",
    int X = 0,
    int Y = -5,
    int PadX = 2,
    int PadY = 1,
    int Height = 10);

/// <summary>Six-digit hex → (r, g, b), the first pair being r.</summary>
internal static class Colours
{
    public static (byte R, byte G, byte B) Of(string hex)
    {
        int v;

        // The length check turns short codes like "FFF" into white instead of a wrong colour.
        if (hex.Length != 6
            || !int.TryParse(hex, NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out v))
        {
            // gameimports.js:2866 silent white fallback
            return (255, 255, 255);
        }

        // Each byte cast keeps only the low eight bits of its shift, so "1A2B3C" gives (0x1A,
        // 0x2B, 0x3C).
        return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }
}
