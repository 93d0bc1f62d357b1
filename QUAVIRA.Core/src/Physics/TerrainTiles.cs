namespace QUAVIRA.Core.Physics;

using QUAVIRA.Core.Collision;

/// <summary>
/// The map's tiles: wall flags, heights and, per tile, two triangle planes of five floats
/// each.
/// </summary>
public sealed record TerrainTiles(
    int Width,
    int Height,
    byte[] WallFlags,
    short[] Heights,
    float[] Planes)
{
    /// <summary>
    /// A coordinate shifted right by TileShift gives its tile; X 2500 lies in tile 2.
    /// </summary>
    public const int TileSize = 1024;
    public const int TileShift = 10;

    /// <summary>
    /// Planes holds ten floats per tile, the two triangle planes back to back.
    /// </summary>
    private const int FloatsPerTile = 10;
    private const int FloatsPerPlane = 5;

    /// Wall flag bits that turn the tile's diagonal the other way.
    private const byte DiagonalOtherWay = 10;

    public byte[] CornerLights { get; init; } = [];

    public byte[] Textured { get; init; } = [];

    /// <summary>
    /// Lifts the point onto the ground when it lies below it, or always when forced.
    /// Null off the map, false when the point was left alone.
    /// </summary>
    public bool? AdjustBase(ref Vec3 point, bool force)
    {
        int x = X87.Chop(point.X) >> TileShift;
        int z = X87.Chop(point.Z) >> TileShift;
        if (x < 0 || z < 0 || x >= Width || z >= Height)
            return null;

        // Row-major tile index.
        int tile = z * Width + x;
        int plane = tile * FloatsPerTile;

        double across, along;
        // The tile's diagonal decides whether across is measured from its low or its high X edge;
        // along greater than across picks the second triangle.
        if ((WallFlags[tile] & DiagonalOtherWay) != 0)
        {
            across = (float)((double)point.X - (x << TileShift));
            along = (float)((double)point.Z - (z << TileShift));
        }
        else
        {
            across = (float)X87.Abs((double)point.X - ((x + 1) << TileShift));
            along = (float)((double)point.Z - (z << TileShift));
        }

        if (X87.Above(along, across))
            plane += FloatsPerPlane;

        // Solves the plane a*x + b*y + c*z = d for y, with a, b, c, d the plane's first four
        // floats.
        float ground = (float)((Planes[plane + 3]
            - (double)Planes[plane] * point.X
            - (double)Planes[plane + 2] * point.Z) / Planes[plane + 1]);

        // Unforced, a point on or above the ground is left as it is.
        if (!force && X87.AboveOrEqual(point.Y, ground))
            return false;

        point = point with { Y = ground };
        return true;
    }

    /// <summary>Clamps the point's X and Z onto the map.</summary>
    public Vec3 KeepOnMap(Vec3 point)
    {
        int limit = Width << TileShift;
        return point with
        {
            X = KeepOnMap(point.X, limit),
            Z = KeepOnMap(point.Z, Height << TileShift)
        };
    }

    /// <summary>True when the spot lies outside every level area on a tile with walls.</summary>
    public static bool TreeWallHit(ILevelAreas areas, TerrainTiles tiles, Vec3 at)
    {
        // A spot inside a level area, or no tiles at all, never counts as a wall hit.
        if (LevelAreaLookup.AreaOrBoundsAt(areas, at) != -1 || tiles is null)
            return false;

        int x = X87.Chop(at.X) >> TileShift;
        int z = X87.Chop(at.Z) >> TileShift;
        return x >= 0 && z >= 0 && x < tiles.Width && z < tiles.Height
            && tiles.WallFlags[z * tiles.Width + x] != 0;
    }

    /// <summary>
    /// Below zero becomes zero; at or past the limit becomes limit minus one. Width 64 gives limit
    /// 65536, so 70000 becomes 65535.
    /// </summary>
    private static float KeepOnMap(float value, int limit)
    {
        if (X87.Above(0d, value))
            return 0f;
        if (!X87.Above(limit, value))
            return limit - 1;
        return value;
    }
}
