namespace QUAVIRA.Core.World;

/// <summary>
/// The C runtime's rand() stream the engine's visual effects draw from: the seed steps as
/// seed × 214013 + 2531011 modulo 2^32, and each draw gives bits 16 to 30 of the new seed,
/// 0 to 32767.
/// </summary>
public sealed class CrtRandom(uint seed)
{
    private const uint Multiplier = 214013;
    private const uint Increment = 2531011;

    /// <summary>The seed as it stands now.</summary>
    public uint Seed { get; private set; } = seed;

    /// <summary>srand: restarts the stream at <paramref name="seed"/>.</summary>
    public void Reseed(uint seed) => Seed = seed;

    /// <summary>rand: the next value, 0 to 32767.</summary>
    public int Next()
    {
        Seed = unchecked(Seed * Multiplier + Increment);
        return (int)((Seed >> 16) & 0x7FFF);
    }
}
