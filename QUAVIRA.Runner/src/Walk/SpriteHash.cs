namespace QUAVIRA.Runner.Walk;

/// <summary>The runner's shared 32-bit hash of three integers, mixed so that
/// nearby inputs spread apart; the same inputs always give the same value.</summary>
internal static class SpriteHash
{
    public static uint Of(int a, int b, int c)
    {
        // The products and the multiply wrap around. The >>> shifts bring in zeros, so negative
        // values mix the same way as positive ones.
        var hash = unchecked(a * 73856093 ^ b * 19349663 ^ c * 83492791);
        var mixed = unchecked((hash ^ hash >>> 13) * 0x5BD1E995);
        return (uint)(unchecked(mixed ^ mixed >>> 15));
    }
}
