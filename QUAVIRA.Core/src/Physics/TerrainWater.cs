/*
 * Decides whether a point lies below a wave-animated water surface on a grid of 1024-unit tiles.
 * IsUnderwater finds the tile through WaterAt and picks a wave table. It gives each tile corner
 * either a wave height or the table's flat Base. It then solves the plane of one triangle of the
 * tile for the surface height at the point.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// Wave movement parameters for terrain water; cells without a table of their own use the second one.
/// </summary>
public readonly record struct WaveTable(int Base, int Amplitude, float SpeedX, float SpeedZ);

/// <summary>
/// Water heightfield and precomputed sine/cosine wave definitions.
/// </summary>
public sealed record TerrainWater(
    int Width,
    int Height,
    byte[] Water,
    WaveTable[] Tables,
    float[] Sine,
    float[] Cosine)
{
    const int AngleMask = 1023;
    const int WaveCoordinateShift = 4;
    /// <summary>
    /// Cell values from this one upward share Tables[SharedTable]; lower values index Tables
    /// directly.
    /// </summary>
    const int FirstSharedTable = 7;
    const int SharedTable = 1;
    /// <summary>
    /// Doubled, it is the diagonal split: local X plus local Z up to 1024 selects the triangle at
    /// the tile's minimum corner.
    /// </summary>
    const int FirstTriangleReach = 512;

    public bool IsUnderwater(Vec3 point, int wavePhase, out float surface)
    {
        surface = 0f;
        int tileX = X87.Chop(point.X) >> 10;
        int tileZ = X87.Chop(point.Z) >> 10;
        if (tileX < 0 || tileX >= Width || tileZ < 0 || tileZ >= Height ||
            WaterAt(tileX, tileZ) == 0)
            return false;

        byte south = WaterAt(tileX, tileZ + 1);
        byte east = WaterAt(tileX + 1, tileZ);
        // Entries follow the corners array: bit 0 of the south cell, the south-east cell, the east
        // cell and this cell decides whether that corner follows the wave.
        var heightAtCorner = new[]
        {
            (south & 1u) != 0, (WaterAt(tileX + 1, tileZ + 1) & 1u) != 0,
            (east & 1u) != 0, (WaterAt(tileX, tileZ) & 1u) != 0,
        };
        WaveTable table = WaterAt(tileX, tileZ) is byte cell and < FirstSharedTable
            ? Tables[cell]
            : Tables[SharedTable];

        // A dry neighbour flattens every corner it touches to Base, so shoreline corners stay
        // level.
        if (WaterAt(tileX - 1, tileZ) == 0)
            heightAtCorner[3] = heightAtCorner[0] = false;
        if (WaterAt(tileX, tileZ - 1) == 0)
            heightAtCorner[3] = heightAtCorner[2] = false;
        if (WaterAt(tileX - 1, tileZ - 1) == 0)
            heightAtCorner[3] = false;
        if (WaterAt(tileX + 1, tileZ - 1) == 0)
            heightAtCorner[2] = false;
        if (WaterAt(tileX - 1, tileZ + 1) == 0)
            heightAtCorner[0] = false;
        if (south == 0)
            heightAtCorner[1] = heightAtCorner[0] = false;
        if (east == 0)
            heightAtCorner[2] = heightAtCorner[1] = false;

        float minX = tileX << 10, minZ = tileZ << 10;
        float maxX = (tileX << 10) + 1024, maxZ = (tileZ << 10) + 1024;
        var corners = new[]
        {
            new Vec3(minX, 0f, maxZ),
            new Vec3(maxX, 0f, maxZ),
            new Vec3(maxX, 0f, minZ),
            new Vec3(minX, 0f, minZ),
        };
        for (int corner = 0; corner < corners.Length; ++corner)
            corners[corner].Y = heightAtCorner[corner] ?
                WaveHeight(table, wavePhase, corners[corner]) : table.Base;

        // Example: local offsets 300 in X and 600 in Z sum to 900, which is at most 1024, so
        // corners 3, 0 and 2 define the plane.
        HullPlane plane = CornerPlane(corners,
            ((X87.Chop(point.X) - (tileX << 10)) + (X87.Chop(point.Z) - (tileZ << 10))) <=
                2 * FirstTriangleReach);
        // Solves Normal·P = Distance for Y at the point's X and Z.
        surface = (float)(((double)plane.Distance - (double)point.X * plane.Normal.X -
            (double)point.Z * plane.Normal.Z) / plane.Normal.Y);
        return X87.Below(VectorMath.Dot(point, plane.Normal), plane.Distance);
    }

    public byte WaterAt(int x, int z)
    {
        // Only the flattened index is bounds-checked, so an x past Width reads a cell of the next
        // row; indices outside the array give 0.
        long cell = (long)z * Width + x;
        return cell is < 0 || cell >= Water.Length ? (byte)0 : Water[cell];
    }

    /// <summary>
    /// Example: corner X 2048 shifts to 128, and phase 10 times SpeedX 1.5 adds 15, giving
    /// Sine[143]; the Cosine term is built from Z the same way.
    /// </summary>
    float WaveHeight(WaveTable table, int wavePhase, Vec3 corner) =>
        (float)(((double)Sine[((X87.Chop(corner.X) >> WaveCoordinateShift) +
                X87.Chop((double)wavePhase * table.SpeedX)) & AngleMask] +
            Cosine[((X87.Chop(corner.Z) >> WaveCoordinateShift) +
                X87.Chop((double)wavePhase * table.SpeedZ)) & AngleMask]) * table.Amplitude +
            table.Base);

    static HullPlane CornerPlane(Vec3[] corners, bool firstTriangle)
    {
        int first, second, middle;
        if (!firstTriangle)
        {
            first = 1;
            second = 2;
            middle = 0;
        }
        else
        {
            first = 3;
            second = 0;
            middle = 2;
        }

        Vec3 normal = VectorMath.NormalizedByInverse(VectorMath.Cross(
            VectorMath.Delta(corners[middle], corners[first]),
            VectorMath.Delta(corners[middle], corners[second])));
        return new HullPlane(normal, (float)VectorMath.Dot(corners[middle], normal));
    }
}
