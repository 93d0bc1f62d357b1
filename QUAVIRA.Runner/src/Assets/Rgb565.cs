namespace QUAVIRA.Runner.Assets;

/// <summary>
/// 16-bit colour (<c>RRRRRGGGGGGBBBBB</c>, one bit more for green).
/// </summary>
static class Rgb565
{
    /// <summary>
    /// Writes a colour as four straight-alpha bytes, widening each channel by repeating its top bits into the
    /// low ones. The alpha byte is the supplied one.
    /// </summary>
    public static void Write(ushort colour, byte alpha, byte[] rgba, int offset)
    {
        int r = colour >> 11 & 0x1F, g = colour >> 5 & 0x3F, b = colour & 0x1F;
        // Repeating the top bits maps 0x1F to 255 and 0 to 0. Green 0x20 becomes 0x82.
        rgba[offset] = (byte)(r << 3 | r >> 2);
        rgba[offset + 1] = (byte)(g << 2 | g >> 4);
        rgba[offset + 2] = (byte)(b << 3 | b >> 2);
        rgba[offset + 3] = alpha;
    }
}
