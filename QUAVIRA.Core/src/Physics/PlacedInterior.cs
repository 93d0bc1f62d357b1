namespace QUAVIRA.Core.Physics;

/// <summary>
/// One building's share of the map.
/// </summary>
/// <param name="Name">The scenery's name - <see cref="NullName"/> for a null model.</param>
/// <param name="Tiles">The tiles its footprint marks as taken.</param>
/// <param name="Box">Its slab, <see cref="BoxMargin"/> tiles out of the footprint in every direction.</param>
/// <param name="Origin">
/// The world position of its model's origin, above the ground by the model's own height.
/// </param>
/// <param name="OnTerrain">A BSP among the tile map's, rather than a building's above it.</param>
public sealed record PlacedInterior(
    string Name,
    TileRect Tiles,
    WorldRect Box,
    Vec3 Origin,
    bool OnTerrain
)
{
    /// <summary>TILE_SIZE, in world coordinates.</summary>
    private const double TileSize = 1024d;

    /// <summary>
    /// The box's padding: two tiles in every direction.
    /// </summary>
    private const int BoxMargin = 2;

    /// <summary>The name a null model carries.</summary>
    public const string NullName = "BSPNULL.$$$";

    /// <summary>
    /// A null model has zeroed rectangles and origin and is never terrain.
    /// </summary>
    public static PlacedInterior Null() => new(NullName, default, default, default, false);

    /// <summary>
    /// The geometry of one scenery's position.
    /// </summary>
    /// <param name="footprintX">The tile its footprint starts at.</param>
    /// <param name="tilesWide">The footprint's x extent in tiles.</param>
    /// <param name="modelHeightTiles">
    /// The model's own height in tiles, what the origin is above the ground by.
    /// </param>
    /// <param name="offsetX">An additional x offset of the footprint, in tiles.</param>
    /// <param name="onTerrain">
    /// A BSP among the tile map's rather than a building.
    /// </param>
    public static PlacedInterior Place(
        string name,
        int footprintX,
        int footprintZ,
        int tilesWide,
        int tilesHigh,
        int modelTileX,
        int modelHeightTiles,
        int modelTileZ,
        int offsetX,
        int offsetZ,
        bool onTerrain
    )
    {
        // The footprint is shifted by the offset and back by the model's own tile. For example,
        // footprintX 10, offsetX 1 and modelTileX 3 give west 8, and tilesWide 4 makes the far
        // edge 12.
        int west = footprintX + offsetX - modelTileX;
        int north = footprintZ + offsetZ - modelTileZ;

        TileRect tiles = new(west, north, west + tilesWide, north + tilesHigh);
        // The box ignores the offset and the model tile and pads the raw footprint. For example,
        // footprintX 10 with tilesWide 4 spans 8192 to 16384.
        WorldRect box = new(
            (float)((footprintX - BoxMargin) * TileSize),
            (float)((footprintZ - BoxMargin) * TileSize),
            (float)((footprintX + tilesWide + BoxMargin) * TileSize),
            (float)((footprintZ + tilesHigh + BoxMargin) * TileSize)
        );
        // The origin also ignores the offset, and y is negative. For example, modelTileX 3 puts x
        // at 7168, and modelHeightTiles 2 puts y at -2048.
        Vec3 origin = new(
            (float)((footprintX - modelTileX) * TileSize),
            (float)(-(double)modelHeightTiles * TileSize),
            (float)((footprintZ - modelTileZ) * TileSize)
        );

        return new PlacedInterior(name, tiles, box, origin, onTerrain);
    }
}
