namespace QUAVIRA.Content.Terrain;

/// <summary>Per-corner light bytes: one light per triangle vertex.</summary>
public readonly record struct TriangleLight(byte Corner0, byte Corner1, byte Corner2);

/// <summary>
/// One terrain tile: a texture slot, a height, two triangle light sets, a wall height, wall
/// flags, a water kind and a wall type.
/// </summary>
public readonly record struct TerrainTile(
   ushort TextureIndex,
   short Height,
   TriangleLight FirstLight,
   TriangleLight SecondLight,
   short WallHeight,
   byte WallFlags,
   byte WaterKind,
   byte WallType);

/// <summary>
/// A `.map` terrain: the grid size, the editor header bytes, the tile texture names and the
/// tiles in rows.
/// </summary>
public sealed record TerrainMap(
   int Width,
   int Height,
   ReadOnlyMemory<byte> EditorHeader,
   IReadOnlyList<string> TileNames,
   IReadOnlyList<TerrainTile> Tiles)
{
   /// <summary>
   /// Tiles are stored row by row: in a 64-wide map, (3, 2) is tile 131.
   /// </summary>
   public TerrainTile this[int x, int y] => Tiles[y * Width + x];

   /// <summary>
   /// Whether the tile name refers to a texture: it does not start with NUL or the `X`/`x`
   /// unused markers, and its fourth character is below 128.
   /// </summary>
   public bool IsTextureLoaded(int index)
   {
      var raw = TileNames[index];
      // Reads four characters, so a name shorter than four throws. A fourth character of 128 or
      // above counts as not loaded.
      return raw[0] != 0 && raw[0] != 'X' && raw[0] != 'x' && raw[3] < 128;
   }
}
