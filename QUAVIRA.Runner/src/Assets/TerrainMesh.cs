using System.Numerics;
using QUAVIRA.Content.Terrain;

namespace QUAVIRA.Runner.Assets;

/// <summary>A stage's terrain as triangles: two per 1024-unit tile, cut along the diagonal the tile's wall
/// flags pick, each corner lit by the map's own corner light; built in chunks of 16 by 16 tiles.</summary>
/// <remarks>The tile pictures' files are not named anywhere the code reads, so the ground is drawn in its
/// lights under one white picture.</remarks>
public sealed class TerrainMesh
{
    private const float TileSize = 1024f;
    private const int ChunkTiles = 16;
    /// <summary>Bits 2 and 8 of the wall flags cut the tile from its top left to its bottom right.</summary>
    private const byte DiagonalOtherWay = 10;

    private static readonly TextureImage White = new(1, 1, [255, 255, 255, 255]);

    private readonly TerrainMap _map;

    public TerrainMesh(TerrainMap map, IGameFiles files, int spoke) => _map = map;

    /// <summary>The map's width in tiles.</summary>
    public int Width => _map.Width;

    /// <summary>The map's height in tiles.</summary>
    public int Height => _map.Height;

    /// <summary>The textured tiles of one chunk; none when the chunk lies off the map or has no textured tile.</summary>
    public IReadOnlyList<MeshBatch> Chunk(int cx, int cy)
    {
        var vertices = new List<float>();
        var indices = new List<int>();
        for (int y = cy * ChunkTiles; y < Math.Min((cy + 1) * ChunkTiles, Height); y++)
            for (int x = cx * ChunkTiles; x < Math.Min((cx + 1) * ChunkTiles, Width); x++)
            {
                var tile = _map[x, y];
                // Texture 0 and the names marked unused leave a hole, where a building's floor goes.
                if (tile.TextureIndex == 0 || !_map.IsTextureLoaded(tile.TextureIndex)) continue;
                var (tl, tr, bl, br) = Corners(x, y);
                // The first triangle holds three corners in its light's order; the second triangle's
                // middle corner is the fourth one.
                if ((tile.WallFlags & DiagonalOtherWay) != 0)
                {
                    Triangle(vertices, indices, tl, tr, br, tile.FirstLight);
                    Triangle(vertices, indices, tl, bl, br, tile.SecondLight);
                }
                else
                {
                    Triangle(vertices, indices, tl, tr, bl, tile.FirstLight);
                    Triangle(vertices, indices, tr, br, bl, tile.SecondLight);
                }
            }
        return indices.Count == 0 ? [] : [new MeshBatch([.. vertices], [.. indices], White, null, MeshStyle.None)];
    }

    /// <summary>The ground pieces under a building, its floor polygons in place, each corner lit as the tile it
    /// stands over; none when there are no polygons.</summary>
    public IReadOnlyList<MeshBatch> Floor(IEnumerable<Vector3[]> faces)
    {
        var vertices = new List<float>();
        var indices = new List<int>();
        foreach (var face in faces)
        {
            if (face.Length < 3) continue;
            int first = vertices.Count / MeshBatch.Stride;
            foreach (var corner in face) Vertex(vertices, corner, LightUnder(corner));
            // A fan from corner 0: n corners give n - 2 triangles.
            for (int k = 1; k + 1 < face.Length; k++) indices.AddRange([first, first + k, first + k + 1]);
        }
        return indices.Count == 0 ? [] : [new MeshBatch([.. vertices], [.. indices], White, null, MeshStyle.None)];
    }

    /// <summary>
    /// A tile's corners at their heights. On the last column and the bottom row the missing neighbours
    /// take the tile's own height, as the collision planes do.
    /// </summary>
    private (Vector3 TopLeft, Vector3 TopRight, Vector3 BottomLeft, Vector3 BottomRight) Corners(int x, int y)
    {
        bool last = x == Width - 1, bottom = y == Height - 1;
        float h0 = _map[x, y].Height;
        float h1 = last ? h0 : _map[x + 1, y].Height;
        float h2 = bottom ? h0 : _map[x, y + 1].Height;
        float h3 = last || bottom ? h0 : _map[x + 1, y + 1].Height;
        float left = x * TileSize, top = y * TileSize;
        return (new(left, h0, top), new(left + TileSize, h1, top),
            new(left, h2, top + TileSize), new(left + TileSize, h3, top + TileSize));
    }

    private static void Triangle(List<float> vertices, List<int> indices, Vector3 a, Vector3 b, Vector3 c,
        TriangleLight light)
    {
        int first = vertices.Count / MeshBatch.Stride;
        Vertex(vertices, a, light.Corner0);
        Vertex(vertices, b, light.Corner1);
        Vertex(vertices, c, light.Corner2);
        indices.AddRange([first, first + 1, first + 2]);
    }

    /// <summary>
    /// One vertex: the place, the picture repeated once per tile, and the light (0..31) as a brightness.
    /// </summary>
    private static void Vertex(List<float> vertices, Vector3 p, float light) =>
        vertices.AddRange([p.X, p.Y, p.Z, p.X / TileSize, p.Z / TileSize, BspVertexLight.Brightness(light), 0f, 0f]);

    /// <summary>The average of the four corner lights of the tile under a point, the point clamped onto the map.</summary>
    private float LightUnder(Vector3 p)
    {
        int x = Math.Clamp((int)MathF.Floor(p.X / TileSize), 0, Width - 1);
        int y = Math.Clamp((int)MathF.Floor(p.Z / TileSize), 0, Height - 1);
        var tile = _map[x, y];
        return (tile.FirstLight.Corner0 + tile.FirstLight.Corner1 + tile.FirstLight.Corner2 + tile.SecondLight.Corner1) / 4f;
    }
}
