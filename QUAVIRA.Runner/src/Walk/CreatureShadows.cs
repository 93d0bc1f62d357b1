using QUAVIRA.Core;
using QUAVIRA.Core.Physics;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

/// <summary>The shadow a creature casts under its feet: a square lying flat on the floor straight below it, growing with its height above the floor. Where no area is loaded under it, the square is cut along the terrain's tiles and their diagonals and laid on the terrain.</summary>
internal sealed class CreatureShadows(Func<Vec3, int> areaAt, CreatureShadows.LineDown line, TerrainTiles? terrain)
{
    public delegate int LineDown(Vec3 from, ref Vec3 to);

    private const int Textures = 127;
    private const float HalfSize = 600;
    private const float Above = 1024;
    private const float Below = -16384;
    private const float OverFloor = 64;
    private const double MostHeight = 4096;
    private const double PerHeight = 1.0d / 4096;
    private const double Growth = 2;
    private const double OnDiagonal = 0.01;
    private const float OverGround = 80;
    private const float Diagonal = 0.70710677f;
    private const byte DiagonalOtherWay = 10;       // the wall flags that turn a tile's diagonal the other way
    private const int TileSize = 1024;
    private const int TileShift = 10;

    /// <summary>One creature's shadow: its corners and its polygon sizes are added to the lists.</summary>
    public void Add(byte texture, Vec3 at, List<SceneShadowVertex> corners, List<int> polygons)
    {
        // Texture numbers from 127 up cast no shadow.
        if (texture >= Textures) return;
        var block = areaAt(at);
        var above = new Vec3(at.X, at.Y + Above, at.Z);
        var below = new Vec3(at.X, at.Y + Below, at.Z);
        // The line runs from 1024 above to 16384 below. Without flag 4 in its result there is no
        // shadow; otherwise `below` is the point the floor is read from.
        if ((line(above, ref below) & 4) == 0) return;

        var floor = below.Y + OverFloor;
        // above.Y - Above is the creature's own height, so this is its height over the raised
        // floor.
        var depth = above.Y - Above - floor;
        if (X87.Above(0, depth)) depth = 0;
        if (X87.Above(depth, MostHeight)) depth = (float)MostHeight;
        // Depth 0 gives scale 1 and a square 1200 wide. The 4096 cap gives scale 3 and a square
        // 3600 wide.
        var scale = (float)(depth * PerHeight * Growth + 1);
        var half = (float)(HalfSize * scale);
        var left = (float)(below.X - half);
        var right = (float)(below.X + half);
        var near = (float)(below.Z - half);
        var far = (float)(below.Z + half);
        if (block == -1 && terrain is not null)
        {
            OnTheGround(terrain, left, right, near, far, corners, polygons);
            return;
        }
        corners.Add(Corner(left, floor, far, 0, 0));                   // left/far
        corners.Add(Corner(right, floor, far, 1, 0));                    // right/far
        corners.Add(Corner(right, floor, near, 1, 1));                     // right/near
        corners.Add(Corner(left, floor, near, 0, 1));                      // left/near
        polygons.Add(4);
    }

    /// <summary>A square laid down the terrain's own way: cut at the tile boundaries, each piece carrying its share of the texture, then split on the tile's diagonal.</summary>
    private static void OnTheGround(TerrainTiles tiles, float left, float right, float near, float far, List<SceneShadowVertex> corners, List<int> polygons)
    {
        var xl = X87.Chop(left); var xr = X87.Chop(right);
        var zn = X87.Chop(near); var zf = X87.Chop(far);
        var perX = (float)(1d / (xr - xl));
        // near minus far is negative, so V runs from 1 at the near edge to 0 at the far edge, as
        // on the flat square.
        var perZ = (float)(1d / (zn - zf));
        var v0 = 1f;
        for (var z0 = zn; z0 < zf;)
        {
            // This is the next multiple of 1024 above z0, capped at the far edge. z0 = 1500 gives
            // 2048, and -1500 gives -1024 because the shift rounds down.
            var z1 = Math.Min((z0 + TileSize >> TileShift) << TileShift, zf);
            var v1 = (float)((z1 - z0) * (double)perZ + v0);
            var u0 = 0f;
            for (var x0 = xl; x0 < xr;)
            {
                var x1 = Math.Min((x0 + TileSize >> TileShift) << TileShift, xr);
                var u1 = (float)((x1 - x0) * (double)perX + u0);
                Split(tiles, [Corner(x0, 0, z1, u0, v1), Corner(x1, 0, z1, u1, v1), Corner(x1, 0, z0, u1, v0), Corner(x0, 0, z0, u0, v0)], corners, polygons);
                x0 = x1;
                u0 = u1;
            }
            z0 = z1;
            v0 = v1;
        }
    }

    /// <summary>Splits one tile's piece on the tile's diagonal and lays both halves; a piece lying wholly on one side is laid whole.</summary>
    private static void Split(TerrainTiles tiles, SceneShadowVertex[] piece, List<SceneShadowVertex> corners, List<int> polygons)
    {
        var cx = X87.Chop(piece[3].Position.X) >> TileShift;              // the piece reads the tile by where its own corner sits
        var cz = X87.Chop(piece[3].Position.Z) >> TileShift;
        var inside = cx >= 0 && cz >= 0 && cx < tiles.Width && cz < tiles.Height && (tiles.WallFlags[cz * tiles.Width + cx] & DiagonalOtherWay) != 0;
        // With the flag set, the line runs through the tile corners (cx,cz) and (cx+1,cz+1);
        // otherwise it runs through (cx,cz+1) and (cx+1,cz). A tile outside the grid takes the
        // second way.
        var ds = inside ? Diagonal : -Diagonal;
        var boundaryX = (inside ? cx + 1 : cx) << TileShift;
        var boundaryZ = (cz + 1) << TileShift;
        // Both factors are 0.7071, so the side values are distances from the diagonal.
        var boundary = (float)(boundaryX * (double)ds - boundaryZ * (double)Diagonal);
        var sides = new float[4];
        var tags = new int[4];                                    // 0: before the diagonal, 1: after it, 2: on it
        var before = 0;
        var after = 0;
        for (var a = 0; a < 4; a++)
        {
            sides[a] = (float)(piece[a].Position.X * (double)ds - piece[a].Position.Z * (double)Diagonal - boundary);
            // Corners within 0.01 of the diagonal count as lying on it and go into both halves.
            tags[a] = sides[a] > OnDiagonal ? 0 : sides[a] < -OnDiagonal ? 1 : 2;
            before += tags[a] == 0 ? 1 : 0;
            after += tags[a] == 1 ? 1 : 0;
        }
        if (before == 0 || after == 0)                             // one side held no corner: the whole piece is laid
        {
            Lay(tiles, piece, corners, polygons);
            return;
        }
        var head = new List<SceneShadowVertex>(6);
        var tail = new List<SceneShadowVertex>(6);
        for (var a = 0; a < 4; a++)
        {
            var next = (a + 1) % 4;
            if (tags[a] != 1) head.Add(piece[a]);
            if (tags[a] != 0) tail.Add(piece[a]);
            // A crossing is made only where an edge runs from one side strictly to the other:
            // sides 3 and -1 give t = 0.75.
            if (tags[a] != 2 && tags[next] != 2 && tags[next] != tags[a])
            {
                var cross = Between(piece[a], piece[next], sides[a] / (sides[a] - sides[next]));
                head.Add(cross);                                   // the crossing belongs to both halves
                tail.Add(cross);
            }
        }
        Lay(tiles, head.ToArray(), corners, polygons);
        Lay(tiles, tail.ToArray(), corners, polygons);
    }

    private static void Lay(TerrainTiles tiles, SceneShadowVertex[] polygon, List<SceneShadowVertex> corners, List<int> polygons)
    {
        foreach (var corner in polygon)
        {
            var relative = new Vec3(corner.Position.X, corner.Position.Y, corner.Position.Z);
            tiles.AdjustBase(ref relative, true);
            // Pieces come in at height 0, and the height after AdjustBase is lifted 80.
            corners.Add(corner with { Position = new SceneVec3(relative.X, (float)(relative.Y + OverGround), relative.Z) });
        }
        polygons.Add(polygon.Length);
    }

    /// <summary>The corner a share <paramref name="t"/> of the way from one corner to the next, position and texture alike.</summary>
    private static SceneShadowVertex Between(SceneShadowVertex a, SceneShadowVertex b, float t) => Corner(
        (float)((b.Position.X - a.Position.X) * (double)t + a.Position.X),
        (float)((b.Position.Y - a.Position.Y) * (double)t + a.Position.Y),
        (float)((b.Position.Z - a.Position.Z) * (double)t + a.Position.Z),
        (float)((b.U - a.U) * (double)t + a.U),
        (float)((b.V - a.V) * (double)t + a.V));

    private static SceneShadowVertex Corner(float x, float y, float z, float u, float v) => new(new SceneVec3(x, y, z), u, v);
}
