using System.Numerics;
using QUAVIRA.Core;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Content.Terrain;

/// <summary>
/// Builds the terrain collision tiles — two triangle planes per 1024-unit grid tile — from a
/// terrain map's heights, wall flags and corner lights, and the per-tile water data.
/// </summary>
public static class TerrainCollisionBuilder
{
   private const float TileSize = 1024f;

   /// <summary>Two planes of five floats per tile.</summary>
   private const int FloatsPerTile = 10;

   private const int FloatsPerPlane = 5;
   /// <summary>
   /// Value 10 is bits 2 and 8, and either one set flips the split.
   /// </summary>
   private const byte DiagonalOtherWay = 10; // wall flag bits that split the tile along the other diagonal
   private const int LightsPerTile = 4;

   /// <summary>
   /// Copies each tile's wall flags, height, textured flag and four corner lights, and builds the planes.
   /// </summary>
   public static TerrainTiles Tiles(TerrainMap map)
   {
      var count = map.Tiles.Count;
      var wallFlags = new byte[count];
      var heights = new short[count];
      // Four lights per tile sit at i * 4, in the order filled below.
      var cornerLights = new byte[count * LightsPerTile];
      var textured = new byte[count];
      for (var i = 0; i < count; i++)
      {
         var tile = map.Tiles[i];
         wallFlags[i] = tile.WallFlags;
         heights[i] = tile.Height;
         textured[i] = tile.TextureIndex != 0 ? (byte)1 : (byte)0;
         cornerLights[i * 4] = tile.FirstLight.Corner0;
         cornerLights[i * 4 + 1] = tile.FirstLight.Corner1;
         cornerLights[i * 4 + 2] = tile.FirstLight.Corner2;
         // The fourth light is the second triangle's middle corner, not its first.
         cornerLights[i * 4 + 3] = tile.SecondLight.Corner1;
      }

      return new TerrainTiles(map.Width, map.Height, wallFlags, heights, Planes(map)) { CornerLights = cornerLights, Textured = textured };
   }

   /// <summary>
   /// Two planes per tile, five floats each: the normal's XYZ, then its dot with a corner of the
   /// triangle. Tiles on the last row or column reuse their own height for missing neighbours.
   /// </summary>
   private static float[] Planes(TerrainMap map)
   {
      var planes = new float[map.Tiles.Count * FloatsPerTile];
      var at = 0;
      for (var y = 0; y < map.Height; y++)
         for (var x = 0; x < map.Width; x++)
         {
            var last = x == map.Width - 1;
            var bottom = y == map.Height - 1;
            // Edge tiles clamp: on the last column h1 and h3 take h0, and on the bottom row h2 and
            // h3 take h0, so the corner tile is flat at its own height.
            var (h0, h1) = (map[x, y].Height, map[last ? x : x + 1, y].Height);
            var (h2, h3) = (map[x, bottom ? y : y + 1].Height, last || bottom ? h0 : map[x + 1, y + 1].Height);
            var left = x * TileSize;
            var top = y * TileSize;
            var right = left + TileSize;
            var bottomEdge = top + TileSize;
            // Both branches order the edges so each cross product's Y is 1024 squared, keeping
            // normals pointing up. A flat tile at height 200 stores 0, 1, 0, 200 in each plane.
            if ((map[x, y].WallFlags & DiagonalOtherWay) != 0)
            {
               Store(planes, at, new(right, h1, top), new(-TileSize, h0 - h1, 0), new(0, h3 - h1, TileSize));
               Store(planes, at + FloatsPerPlane, new(left, h2, bottomEdge), new(TileSize, h3 - h2, 0), new(0, h0 - h2, -TileSize));
            }
            else
            {
               Store(planes, at, new(left, h0, top), new(0, h2 - h0, TileSize), new(TileSize, h1 - h0, 0));
               Store(planes, at + FloatsPerPlane, new(right, h3, bottomEdge), new(0, h1 - h3, -TileSize), new(-TileSize, h2 - h3, 0));
            }
            // Planes are written row by row, matching the Tiles index y * Width + x.
            at += FloatsPerTile;
         }
      return planes;
   }

   /// <summary>
   /// Normalizes the cross product of the two edges and stores it with its dot against the corner.
   /// </summary>
   private static void Store(float[] planes, int at, Vec3 corner, Vec3 first, Vec3 second)
   {
      var normal = VectorMath.NormalizedByInverse(VectorMath.Cross(first, second));
      planes[at] = normal.X;
      planes[at + 1] = normal.Y;
      planes[at + 2] = normal.Z;
      planes[at + 3] = (float)VectorMath.Dot(corner, normal);
   }

   /// <summary>
   /// Builds the per-tile water kinds with the wave tables and 1024-entry sine and cosine tables.
   /// </summary>
   public static TerrainWater Water(TerrainMap map, WaveTable[] tables, TrigTables trig)
   {
      var sine = new float[1024];
      var cosine = new float[1024];
      for (var i = 0; i < 1024; i++) { sine[i] = trig.Sine(i); cosine[i] = trig.Cosine(i); }
      return new TerrainWater(map.Width, map.Height,
         map.Tiles.Select(tile => tile.WaterKind).ToArray(), tables, sine, cosine);
   }
}
