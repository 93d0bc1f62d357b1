/*
 * Averages a terrain tile's four corner lights, each raised by adjust, into a negated light level
 * from -1 to -31, or 0 off the grid or when no corner lights exist.
 */
using QUAVIRA.Core;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// Ambience's tree shadow as a world light: brightest 31, darkest 1 (SPELL.md 7.1).
/// </summary>
public static class TreeLight
{
    private const int Darkest = 1;
    private const int Brightest = 31;

    public static sbyte Of(TerrainTiles tiles, int x, int z, int adjust)
    {
        if (x < 0 || z < 0 || x >= tiles.Width || z >= tiles.Height || tiles.CornerLights.Length == 0)
            return 0;
        int index = 4 * (z * tiles.Width + x);
        byte[] corners = tiles.CornerLights;
        int sum = corners[index] + adjust + corners[index + 1] + adjust
            + corners[index + 2] + adjust + corners[index + 3] + adjust;
        // Corners 10, 12, 14 and 16 with adjust 2 sum to 60, which shifts to 15 and returns -15.
        return (sbyte)-Math.Clamp(sum >> 2, Darkest, Brightest);
    }
}
