using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.World;

/// <summary>
/// The random draws of the level load that are apart from the level generator's own
/// draws: the foliage kinds and the props' texture phases.
/// </summary>
public static class LevelLoadDraws
{
    /// <summary>
    /// One kind draw per foliage record, each below the number of kinds.
    /// </summary>
    public static int[] Foliage(FoliageDraw foliage, GameRandom random)
    {
        var draws = new int[foliage.Records];
        // Draws are made in record order, and zero records consume nothing from the stream.
        for (var index = 0; index < draws.Length; index++) draws[index] = random.Next(foliage.Kinds);
        return draws;
    }

    /// <summary>
    /// One draw per texture frame count, each below its count, in list order.
    /// </summary>
    public static short[] PropTextures(IReadOnlyList<int> frameCounts, GameRandom random)
    {
        var draws = new short[frameCounts.Count];
        // The list's order decides which stream values each slot receives.
        for (var slot = 0; slot < draws.Length; slot++) draws[slot] = (short)random.Next(frameCounts[slot]);

        return draws;
    }
}
