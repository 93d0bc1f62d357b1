using System;
using System.Numerics;
using QUAVIRA.Content;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Terrain;
using QUAVIRA.Core;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Physics;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Assets
{
    /// <summary>The ground level at the horizon around an eye, from a spoke's terrain and water.</summary>
    public sealed class HorizonGround
    {
        /// <summary>How far from the eye a heading's horizon point lies.</summary>
        public const float Ahead = 16384f;

        /// <summary>
        /// Tiles are 1 &lt;&lt; 10 = 1024 units wide; for example, x = 5000 lies in tile column 4.
        /// </summary>
        private const int TileShift = 10;

        /// <summary>The number of headings <see cref="Steady"/> averages over.</summary>
        public const int Around = 64;

        private readonly TerrainTiles _tiles;
        private readonly TerrainWater _water;

        private HorizonGround(TerrainTiles tiles, TerrainWater water)
        {
            _tiles = tiles;
            _water = water;
        }

        /// <summary>The spoke's grounds from its .TMR beside the tables (<c>deep6.exe</c>); null without either.</summary>
        public static HorizonGround Load(IGameFiles files, int spoke)
        {
            // The spoke number is written with two digits: spoke 3 reads SPOKE03.TMR.
            string file = $"SPOKE{spoke:00}.TMR";
            if (!files.Exists(file) || !files.Exists("deep6.exe"))
                return null;
            var terrain = TerrainMapReader.Parse(files.Read(file));
            var waterTable = WaterTableReader.Read(ExeImage.Open(files.Read("deep6.exe")));
            return new HorizonGround(TerrainCollisionBuilder.Tiles(terrain), TerrainCollisionBuilder.Water(terrain, waterTable, TrigTables.Game));
        }

        /// <summary>The heading's point <see cref="Ahead"/> from the eye, on the water surface where there is water, else on the ground.</summary>
        public SceneVec3 Point(SceneVec3 eye, int heading)
        {
            // A turn has 1024 headings, and the mask wraps any value, including negatives: -1
            // becomes 1023.
            int dir = heading & 1023;
            // Heading 0 points along +z, since sine drives x and cosine drives z.
            float x = (float)(TrigTables.Game.Sine(dir) * Ahead + eye.X), z = (float)(TrigTables.Game.Cosine(dir) * Ahead + eye.Z);
            // Only the lookup is clamped onto the map. The returned x and z stay unclamped and
            // take the level at the map edge.
            var ground = new Vec3(OnMap(x), 0f, OnMap(z));
            // Water is tested first, so the water surface wins over the ground beneath it.
            if (!TerrainWaterTile.Test(_water, ground, out float level))
            {
                _tiles.AdjustBase(ref ground, true);
                level = ground.Y;
            }
            return new SceneVec3(x, level, z);
        }

        /// <summary>The heading's point with its level averaged over <see cref="Around"/> headings.</summary>
        public SceneVec3 Steady(SceneVec3 eye, int heading)
        {
            float sum = 0f;
            // 64 headings 16 apart cover one full turn of 1024. The heading argument only chooses
            // x and z.
            for (int i = 0; i < Around; i++)
                sum += Point(eye, i * 16).Y;
            var point = Point(eye, heading);
            point = point with { Y = sum / Around };
            return point;
        }

        /// <summary>The wall flags of the tile the point sits on; 0 off the map.</summary>
        public int WallsAt(float x, float z)
        {
            // Floor comes before the shift so that slightly negative coordinates give tile -1 and
            // are rejected. A plain cast would turn them into tile 0.
            int tx = (int)MathF.Floor(x) >> TileShift, tz = (int)MathF.Floor(z) >> TileShift;
            // Wall flags are stored row by row, Width entries per row.
            return tx >= 0 && tz >= 0 && tx < _tiles.Width && tz < _tiles.Height ? _tiles.WallFlags[tz * _tiles.Width + tx] : 0;
        }

        /// <summary>
        /// Clamps into 0 .. Width × 1024 − 1; for a width of 64 that is 0..65535.
        /// </summary>
        float OnMap(float v) => v < 0f ? 0f : v >= _tiles.Width << TileShift ? (_tiles.Width << TileShift) - 1 : v;
    }
}
