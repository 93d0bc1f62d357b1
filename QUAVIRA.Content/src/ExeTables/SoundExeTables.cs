using QUAVIRA.Core.Fight;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// The fight-sound roster tables from their fixed DATA addresses: 10 dwords at 0x5d92ac,
/// then 3 + 3 + 5 + 3 + 9 dwords.
/// </summary>
public static class SoundExeTables
{
    /// <summary>
    /// The six rosters sit end to end, e.g. 0x5d92ac + 10 × 4 = 0x5d92d4.
    /// </summary>
    private const uint Hit = 0x005d92ac; // 10 × dword
    private const uint HitGhost = 0x005d92d4; // 3 × dword
    private const uint HitStone = 0x005d92e0; // 3 × dword
    private const uint MagicHit = 0x005d92ec; // 5 × dword
    private const uint HitPunch = 0x005d9300; // 3 × dword
    private const uint Armor = 0x005d930c; // 9 × dword

    /// <summary>Reads all six rosters.</summary>
    public static FightSounds Fight(ExeImage exe) => new(Ints(exe, Hit, 10), Ints(exe, HitStone, 3), Ints(exe, HitGhost, 3), Ints(exe, HitPunch, 3), Ints(exe, Armor, 9))
    {
        MagicHit = Ints(exe, MagicHit, 5),
    };

    private static int[] Ints(ExeImage exe, uint at, int count)
    {
        ByteReader r = exe.ReaderAt(at, 4 * count);
        // The spread runs the lazy Select at once, so the dwords are read in index order.
        return [.. Enumerable.Range(0, count).Select(_ => r.ReadInt32())];
    }
}
