namespace QUAVIRA.Launcher;

// Straight-alpha 32-bit colours as uints, mixed in integer arithmetic.
internal static class Colours
{
    public static uint Mix(uint under, uint over, int alpha)
    {
        var a = (uint)Math.Clamp(alpha, 0, 255);
        var inv = 255 - a;
        uint Channel(int shift)
        {
            var u = (under >> shift) & 0xff;
            var o = (over >> shift) & 0xff;
            // Adding 127 before dividing by 255 rounds to the nearest value, so alpha 255 gives
            // exactly the over channel.
            return (u * inv + o * a + 127) / 255;
        }

        // The result is always opaque; the alpha bytes of both inputs are ignored.
        return 0xff000000u | Channel(16) << 16 | Channel(8) << 8 | Channel(0);
    }

    // a positive amount lightens towards white, a negative one darkens towards black.
    public static uint Shade(uint colour, double amount)
        => Mix(colour, amount >= 0 ? 0xffffffu : 0, (int)Math.Round(Math.Abs(amount) * 255));
}
