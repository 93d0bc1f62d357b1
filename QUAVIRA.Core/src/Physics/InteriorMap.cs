namespace QUAVIRA.Core.Physics;

/// <summary>
/// A map with buildings sitting on it - the collision queries over the terrain's tiles and the buildings placed on them.
/// </summary>
public sealed class InteriorMap
{
    /// <summary>World-to-tile scale: a tile is 1024 world units wide.</summary>
    private const double WorldToTile = 1 / 1024d;

    /// <summary>The map's width in tiles.</summary>
    public int TilesWide { get; }

    /// <summary>The map's height in tiles.</summary>
    public int TilesHigh { get; }

    /// <summary>The placed buildings, in the order they were placed - the terrain's BSPs first, <see cref="TerrainCount"/> of them.</summary>
    public IReadOnlyList<PlacedInterior> Interiors { get; }

    /// <summary>How many of them are BSPs on the map - the contiguous leading range.</summary>
    public int TerrainCount { get; }

    /// <summary>The tile map's leaves and the interiors they belong to.</summary>
    public TileBsp Tiles { get; }

    public InteriorMap(int tilesWide, int tilesHigh, IReadOnlyList<PlacedInterior> interiors)
    {
        TilesWide = tilesWide;
        TilesHigh = tilesHigh;
        Interiors = interiors;

        // Terrain entries must form the leading run. The queries scan indices 0 to TerrainCount
        // for terrain and the rest for buildings, so a terrain entry placed later is rejected.
        TerrainCount = interiors.TakeWhile(static i => i.OnTerrain).Count();
        if (interiors.Skip(TerrainCount).Any(static i => i.OnTerrain))
            throw new ArgumentException("a building of the map after a BSP that is not on it", nameof(interiors));

        // Only the terrain footprints, in their placement order, go into the tile BSP; buildings
        // are found by scanning instead.
        Tiles = TileBsp.Build(
            tilesWide,
            tilesHigh,
            interiors.Take(TerrainCount).Select(static i => i.Tiles).ToList()
        );
    }

    /// <summary>
    /// The building whose footprint holds a position, terrain BSPs excluded; -1 is none.
    /// </summary>
    public int InteriorAt(Vec3 position)
    {
        (int tileX, int tileZ) = TileOf(position);

        // Where footprints overlap, the first building in placement order wins.
        for (int i = TerrainCount; i < Interiors.Count; i++)
            if (Interiors[i].Tiles.Holds(tileX, tileZ))
                return i;

        return -1;
    }

    /// <summary>The building at a position, else the interior of the tile leaf it lies in; -1 outside the map.</summary>
    public int AreaAt(Vec3 position)
    {
        // Buildings take priority over the tile leaf and are tested before the bounds check.
        int building = InteriorAt(position);
        if (building != -1)
            return building;

        (int tileX, int tileZ) = TileOf(position);
        if (tileX < 0 || tileX >= TilesWide || tileZ < 0 || tileZ >= TilesHigh)
            return -1;

        return Tiles.Leaves[Tiles.LeafAt(tileX, tileZ)].Interior;
    }

    /// <summary>The terrain BSP whose box holds a position; -1 outside the map or any box.</summary>
    public int TerrainInteriorAt(Vec3 position)
    {
        // The map spans the tile count times 1024 units, so a map 8 tiles wide accepts x in [0,
        // 8192).
        if (X87.Above(0d, position.X) || X87.BelowOrEqual(TilesWide << 10, position.X)
            || X87.Above(0d, position.Z) || X87.BelowOrEqual(TilesHigh << 10, position.Z))
            return -1;

        for (int i = 0; i < TerrainCount; i++)
        {
            WorldRect box = Interiors[i].Box;
            // All four edges are excluded. Boxes reach two tiles past their footprints, so
            // neighbouring boxes overlap and the lowest index wins.
            if (
                !X87.BelowOrEqual(position.X, box.MinX)
                && !X87.AboveOrEqual(position.X, box.MaxX)
                && !X87.BelowOrEqual(position.Z, box.MinZ)
                && X87.Below(position.Z, box.MaxZ)
            )
                return i;
        }

        return -1;
    }

    /// <summary>WORLD_X_TO_TILE_X/WORLD_Z_TO_TILE_Z: chop the position to whole tiles.</summary>
    private static (int TileX, int TileZ) TileOf(Vec3 position) =>
        (X87.Chop(position.X * WorldToTile), X87.Chop(position.Z * WorldToTile));
}
