/*
 * Holds the fixed table of particle emitter definitions. Each definition is a positional record
 * that combines EmitterFlags with motion, timing, size and texture settings. The table is built
 * once as a static list, and each entry's Number equals its position in that list. Entries link to
 * one another only through Child, which holds another entry's Number. The list must therefore stay
 * complete and in order for those links and for Count to stay correct.
 */
using System.Collections.Generic;

namespace QUAVIRA.Core.Particles;

/// <summary>
/// One emitter definition.
/// </summary>
public sealed record EmitterType(
    int Number,
    EmitterFlags Flags,
    int MaxParticles,
    Vec3 Direction,
    int Spread,
    int Scatter,
    float Life,
    float Gravity,
    float Interval,
    float[] StageTimes,
    int Speed,
    int SpeedSpread,
    int Size,
    int SizeSpread,
    int Child,
    int TextureCount,
    int[] Textures)
{
    /// <summary>
    /// Equals the number of entries in All, which are numbered 0 to 30. Because each Number equals
    /// its list position, this is also one past the highest valid Number. Adding or removing an
    /// entry means updating this count and checking every Child value.
    /// </summary>
    public const int Count = 31;

    /// <summary>
    /// Every StageTimes and Textures array has three slots. StageTimes lines up with Particle's
    /// three stages (fade-in, hold, fade-out). TextureCount counts the leading non -1 textures:
    /// entry 3 has 3 with 64, 65, 66, and entry 8 has 2 with 74, 78, -1. Child is either -1 or the
    /// Number of an entry whose own Child is -1 (1, 11 or 26), so links go one level deep. Only the
    /// Cone or Ring entries 5 to 7 use a Direction other than (0, 1, 0), and several entries carry
    /// a negative Gravity.
    /// </summary>
    public static IReadOnlyList<EmitterType> All { get; } =
    [
        new(0, EmitterFlags.Aimed | EmitterFlags.StopsAtLevel, 64, new Vec3(0, 1, 0), 35, 0, 60.0f, 300f, 0.03125f, new float[] { 0, 0.75f, 0.5f }, 5000, 1024, 100, 25, 1, 1, new[] { 45, -1, -1 }),
        new(1, EmitterFlags.Aimed, 5, new Vec3(0, 1, 0), 50, 0, 0.5f, 100f, 0.05f, new float[] { 0, 0.4f, 0.6f }, 500, 100, 30, 8, -1, 1, new[] { 74, -1, -1 }),
        new(2, EmitterFlags.Aimed, 150, new Vec3(0, 1, 0), 50, 0, 4.0f, 15f, 0.015f, new float[] { 0.25f, 1.1f, 0.5f }, 500, 100, 30, 5, -1, 1, new[] { 43, -1, -1 }),
        new(3, EmitterFlags.None, 64, new Vec3(0, 1, 0), 50, 0, 60.0f, -20f, 0.02f, new float[] { 0.2f, 0.5f, 0.85f }, 1000, 500, 75, 25, -1, 3, new[] { 64, 65, 66 }),
        new(4, EmitterFlags.Aimed | EmitterFlags.Bounces, 128, new Vec3(0, 1, 0), 75, 0, 60.0f, 200f, 0.02f, new float[] { 0.25f, 1f, 0.75f }, 2000, 400, 40, 10, -1, 1, new[] { 73, -1, -1 }),
        new(5, EmitterFlags.CarriesParticles | EmitterFlags.Cone, 128, new Vec3(250, 200, 0), 50, 0, 60.0f, 5f, 0.015f, new float[] { 0.3f, 1f, 0.25f }, 500, 150, 30, 7, -1, 1, new[] { 78, -1, -1 }),
        new(6, EmitterFlags.CarriesParticles | EmitterFlags.Ring, 128, new Vec3(350, 200, 0), 100, 0, 30.0f, 5f, 0.015f, new float[] { 0.3f, 1f, 0.25f }, 500, 150, 50, 15, -1, 1, new[] { 78, -1, -1 }),
        new(7, EmitterFlags.CarriesParticles | EmitterFlags.Ring | EmitterFlags.OneWay, 128, new Vec3(250, 0, 0), 50, 0, 60.0f, 11f, 0.015f, new float[] { 0.3f, 0.75f, 0.75f }, 1024, 150, 60, 7, -1, 1, new[] { 78, -1, -1 }),
        new(8, EmitterFlags.StopsAtLevel, 128, new Vec3(0, 1, 0), 25, 0, 1, 50f, 0.01f, new float[] { 0, 0.8f, 1.2f }, 3000, 1000, 40, 20, 1, 2, new[] { 74, 78, -1 }),
        new(9, EmitterFlags.StopsAtLevel, 128, new Vec3(0, 1, 0), 50, 0, 1, 100f, 0.01f, new float[] { 0, 0.4f, 0.6f }, 3000, 1000, 40, 20, 11, 2, new[] { 62, 63, -1 }),
        new(10, EmitterFlags.StopsAtLevel, 32, new Vec3(0, 1, 0), 25, 0, 1, 20f, 0.1f, new float[] { 0, 0.5f, 0.75f }, 1000, 200, 40, 20, 1, 1, new[] { 74, -1, -1 }),
        new(11, EmitterFlags.Aimed, 5, new Vec3(0, 1, 0), 50, 0, 0.5f, 100f, 0.05f, new float[] { 0, 0.4f, 0.6f }, 500, 100, 30, 8, -1, 1, new[] { 62, -1, -1 }),
        new(12, EmitterFlags.Aimed, 150, new Vec3(0, 1, 0), 50, 800, 30, 5f, 0.01f, new float[] { 0.5f, 0.25f, 0.75f }, 400, 70, 50, 10, -1, 2, new[] { 74, 78, -1 }),
        new(13, EmitterFlags.Aimed, 128, new Vec3(0, 1, 0), 2, 150, 30, -5f, 0.01f, new float[] { 0, 0, 0.6f }, 100, 20, 150, 30, -1, 1, new[] { 81, -1, -1 }),
        new(14, EmitterFlags.Aimed | EmitterFlags.Steered, 128, new Vec3(0, 1, 0), 16, 256, 15, 0f, 0.2f, new float[] { 0.25f, 0, 1.25f }, 512, 1, 40, 0, -1, 1, new[] { 77, -1, -1 }),
        new(15, EmitterFlags.Aimed, 128, new Vec3(0, 1, 0), 2, 0, 4, -20f, 0.1f, new float[] { 0.25f, 0.35f, 0.75f }, 100, 20, 600, 50, -1, 1, new[] { 81, -1, -1 }),
        new(16, EmitterFlags.Aimed | EmitterFlags.StillPictures, 2, new Vec3(0, 1, 0), 0, 0, 0.5f, -1, 0.01f, new float[] { 0, 0, 1.25f }, 350, 50, 600, 100, -1, 1, new[] { 88, -1, -1 }),
        new(17, EmitterFlags.Aimed, 150, new Vec3(0, 1, 0), 50, 0, 30, 5f, 0.01f, new float[] { 0.5f, 0.25f, 0.75f }, 400, 70, 75, 25, -1, 2, new[] { 74, 78, -1 }),
        new(18, EmitterFlags.StopsAtLevel, 150, new Vec3(0, 1, 0), 25, 0, 0.5f, 50f, 0.01f, new float[] { 0, 0.8f, 1.2f }, 2000, 500, 75, 25, 1, 1, new[] { 74, -1, -1 }),
        new(19, EmitterFlags.Aimed | EmitterFlags.StillPictures, 1, new Vec3(0, 1, 0), 0, 0, 0.1f, -1, 0.05f, new float[] { 0, 0, 0.35f }, 350, 50, 400, 25, -1, 1, new[] { 88, -1, -1 }),
        new(20, EmitterFlags.Aimed, 32, new Vec3(0, 1, 0), 2, 0, 4, -20f, 0.25f, new float[] { 0.25f, 0.35f, 0.75f }, 350, 75, 600, 50, -1, 1, new[] { 81, -1, -1 }),
        new(21, EmitterFlags.Aimed, 128, new Vec3(0, 1, 0), 10, 512, 4, -20f, 0.04f, new float[] { 0.4f, 0.35f, 0.2f }, 150, 20, 20, 5, -1, 1, new[] { 74, -1, -1 }),
        new(22, EmitterFlags.Aimed | EmitterFlags.StillPictures, 32, new Vec3(0, 1, 0), 0, 400, 1, -5f, 0.1f, new float[] { 0.75f, 0, 0.75f }, 200, 50, 500, 50, -1, 1, new[] { 82, -1, -1 }),
        new(23, EmitterFlags.Aimed | EmitterFlags.StillPictures, 32, new Vec3(0, 1, 0), 0, 400, 1, -5f, 0.1f, new float[] { 0.5f, 0, 1 }, 200, 50, 500, 50, -1, 1, new[] { 82, -1, -1 }),
        new(24, EmitterFlags.Aimed, 16, new Vec3(0, 1, 0), 2, 0, 4, -20f, 0.4f, new float[] { 0.25f, 0.35f, 0.75f }, 350, 75, 600, 50, -1, 1, new[] { 81, -1, -1 }),
        new(25, EmitterFlags.Aimed | EmitterFlags.StillPictures, 32, new Vec3(0, 1, 0), 0, 400, 1, -5f, 0.1f, new float[] { 0.25f, 0.25f, 1 }, 200, 50, 500, 50, -1, 1, new[] { 82, -1, -1 }),
        new(26, EmitterFlags.Aimed | EmitterFlags.StopsAtLevel | EmitterFlags.StopsAtWater, 3, new Vec3(0, 1, 0), 50, 0, 0.5f, 100f, 0.05f, new float[] { 0, 0.4f, 0.4f }, 500, 100, 45, 5, -1, 1, new[] { 92, -1, -1 }),
        new(27, EmitterFlags.Aimed | EmitterFlags.StopsAtLevel | EmitterFlags.StopsAtWater, 128, new Vec3(0, 1, 0), 35, 256, 0.5f, 100f, 0.01f, new float[] { 0, 2, 0 }, 1500, 300, 100, 10, 26, 1, new[] { 92, -1, -1 }),
        new(28, EmitterFlags.Aimed, 150, new Vec3(0, 1, 0), 150, 128, 30, 35f, 0.05f, new float[] { 0.5f, 0.25f, 0.75f }, 1024, 256, 75, 25, -1, 2, new[] { 73, 77, -1 }),
        new(29, EmitterFlags.StopsAtLevel, 150, new Vec3(0, 1, 0), 25, 0, 0.5f, 50f, 0.025f, new float[] { 0, 0.8f, 1.2f }, 2000, 500, 75, 25, -1, 1, new[] { 73, -1, -1 }),
        new(30, EmitterFlags.Aimed | EmitterFlags.Bounces | EmitterFlags.Fixed, 64, new Vec3(0, 1, 0), 35, 0, 5, 300f, 0.03125f, new float[] { 0, 0.75f, 0.5f }, 5000, 1024, 100, 25, -1, 1, new[] { 45, -1, -1 }),
    ];
}
