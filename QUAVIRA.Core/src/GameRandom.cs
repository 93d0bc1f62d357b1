namespace QUAVIRA.Core;

/// <summary>
/// The game's own chance stream, the one every rule draws from and the replays follow by its
/// seed: a multiplicative linear congruential generator modulo 2^32. Each draw multiplies the
/// seed by <see cref="Multiplier"/> (no increment), so the seed before a draw is the one after
/// it times 352788677, the multiplier's inverse the replays step back with.
/// </summary>
public sealed class GameRandom(uint seed)
{
    /// <summary>The generator's multiplier; 31415821 × 352788677 = 1 modulo 2^32.</summary>
    private const uint Multiplier = 31415821;

    /// <summary>The seed as it stands now: the start seed, moved on by every draw.</summary>
    public uint Seed { get; private set; } = seed;

    /// <summary>Restarts the stream at <paramref name="seed"/>, as a recording's seed column
    /// sets it.</summary>
    public void Reseed(uint seed) => Seed = seed;

    /// <summary>
    /// One draw: the seed moves on, and its high 16 bits modulo <paramref name="range"/> give 0 to
    /// range - 1. A range of zero or less still draws, and gives 0.
    /// </summary>
    public int Next(int range)
    {
        Seed = unchecked(Seed * Multiplier);
        return range <= 0 ? 0 : (int)((Seed >> 16) % (uint)range);
    }
}
