/*
 * Builds the GPU meshes for one spoke's scene from its assets. It produces one terrain mesh that
 * also carries the floor batches of every BSP placement, one mesh per distinct building name, and
 * one water mesh. Every mesh is built in the constructor through the shared uploads queue, so its
 * data reaches the GPU only when that queue is next flushed. Afterwards the object is read-only,
 * and Building looks meshes up by name, ignoring case.
 */
using System.Diagnostics.CodeAnalysis;
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Sdl.Gpu;

/// One spoke's rendered scene on the GPU.
internal sealed unsafe class LevelGeometry
{
    /// <summary>
    /// A null value marks a name whose asset was missing, so the name is known but yields no mesh.
    /// </summary>
    private readonly Dictionary<string, GpuMesh?> _buildings = new(StringComparer.OrdinalIgnoreCase);

    public LevelGeometry(GpuDevice gpu, GpuUploads uploads, GpuTextures textures,
                         SceneAssets assets, IReadOnlyList<string> bspNames, scoped in SceneFrame scene)
    {
        Spoke = scene.Spoke;
        var floors = new List<MeshBatch>();
        foreach (SceneBspPlacement placement in scene.PlacementSpan)
        {
            // placement.BspId indexes bspNames, and each placement adds that BSP's floor batches
            // moved to its origin.
            floors.AddRange(assets.Floor(scene.Spoke, bspNames[placement.BspId], placement.Origin));
        }
        Terrain = BuildTerrain(gpu, uploads, textures, assets.Terrain(scene.Spoke), floors);
        // The level's named buildings, built once each.
        foreach (string name in bspNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            BspMesh? building = assets.Building(name);
            _buildings[name] = building == null ? null : BuildBuilding(gpu, uploads, textures, building);
        }
        Water = BuildWater(gpu, uploads, textures, scene.Water);
    }

    public int Spoke { get; }
    public GpuMesh? Terrain { get; }
    public GpuMesh? Water { get; }

    /// The mesh built for the named building, or null when there is none.
    public GpuMesh? Building(string name) => _buildings.TryGetValue(name, out GpuMesh? mesh) ? mesh : null;

    private static GpuMesh? BuildTerrain(GpuDevice gpu, GpuUploads uploads, GpuTextures textures,
                                         TerrainMesh? terrain, IReadOnlyList<MeshBatch> floors)
    {
        if (terrain is null)
        {
            return null;
        }
        var builder = new MeshBuilder();
        // Walks the terrain in 16-cell chunks, rounding up: a height of 40 visits chunk rows 0, 1
        // and 2, which start at cells 0, 16 and 32.
        for (int cy = 0; cy * 16 < terrain.Height; cy += 1)
        {
            for (int cx = 0; cx * 16 < terrain.Width; cx += 1)
            {
                foreach (MeshBatch batch in terrain.Chunk(cx, cy))
                {
                    // Terrain and floor batches bind textures.White as their second texture, where
                    // buildings bind a lightmap page.
                    builder.Add(batch.Vertices, batch.Indices, (nint) textures.Of(batch.Texture), (nint) textures.White,
                                batch.Style, Facing.Both);
                }
            }
        }
        // Floors are only added when terrain exists, so with no terrain they are left out along
        // with it.
        foreach (MeshBatch batch in floors)
        {
            builder.Add(batch.Vertices, batch.Indices, (nint) textures.Of(batch.Texture), (nint) textures.White,
                        batch.Style, Facing.Both);
        }
        // Returns null rather than an empty mesh when neither terrain chunks nor floors gave any
        // batch.
        return builder.IsEmpty ? null : builder.Build(gpu, uploads);
    }

    /// One building model's triangles with their lightmaps packed into shared atlas pages — two buildings
    /// that lit their planes apart bind the same page instead of a texture each.
    private static GpuMesh? BuildBuilding(GpuDevice gpu, GpuUploads uploads, GpuTextures textures,
                                          BspMesh building)
    {
        // Flattens the per-model batch lists into one list and keeps each batch's model index for
        // builder.Add.
        List<(int Model, MeshBatch Batch)> batches = building.ModelBatches
            .SelectMany((batches, model) => batches.Select(batch => (model, batch)))
            .ToList();
        // One lightmap per batch in the same order, so batch i's atlas entry is Places[i] and
        // Map(i, ...).
        var lightmaps = new List<TextureImage>();
        lightmaps.AddRange(batches.Select(f => f.Batch.Lightmap));
        var atlas = new LightmapAtlas(lightmaps);
        IntPtr[] uploaded = atlas.Pages.Select(p => (IntPtr) textures.Make(p.Width, p.Height, p.Rgba, false)).ToArray();
        var builder = new MeshBuilder();
        for (int i = 0; i < batches.Count; i++)
        {
            (int model, MeshBatch batch) = batches[i];
            // Cloned so that remapping leaves the asset's own vertex array unchanged; vertices are
            // 8 floats each, and floats 6 and 7 are remapped into the batch's atlas page.
            float[] vertices = (float[]) batch.Vertices.Clone();
            for (int j = 0; j < vertices.Length; j += 8)
            {
                (vertices[j + 6], vertices[j + 7]) = atlas.Map(i, batch.Lightmap, vertices[j + 6], vertices[j + 7]);
            }
            builder.Add(vertices, batch.Indices, (nint) textures.Of(batch.Texture), uploaded[atlas.Places[i].Page], batch.Style, Facing.Both, model);
        }
        return builder.Build(gpu, uploads);
    }

    /// <summary>
    /// Every water tile as its own quad — corners at the wave's rest height, with the wave's amplitude
    /// where the corner's tile waves and the wave's speed along x and z.
    /// </summary>
    private static GpuMesh? BuildWater(GpuDevice gpu, GpuUploads uploads, GpuTextures textures,
                                       SceneWater water)
    {
        ReadOnlySpan<SceneWaterTile> tiles = water.TileSpan;
        ReadOnlySpan<SceneWave> waves = water.WaveSpan;
        var builder = new MeshBuilder();
        var corners = new float[4 * 8];
        var indices = new[]
        {
            0, 1, 2,
            2, 1, 3,
        };
        for (int ty = 0; ty < water.Height; ty += 1)
        {
            for (int tx = 0; tx < water.Width; tx += 1)
            {
                SceneWaterTile tile = tiles[ty * water.Width + tx];
                // Wave 0 and wave indices past the end of the wave list both mean the tile adds no
                // quad.
                if (tile.Wave == 0 || tile.Wave >= waves.Length)
                {
                    continue;
                }
                SceneWave wave = waves[tile.Wave];
                for (int corner = 0; corner < 4; corner += 1)
                {
                    // Bit 0 of the corner steps one column right and bit 1 one row down, giving
                    // corners (tx,ty), (tx+1,ty), (tx,ty+1) and (tx+1,ty+1); the two index
                    // triangles above cover that quad.
                    int columns = tx + (corner & 1);
                    int rows = ty + (corner >> 1);
                    // Corners on the far edges fall outside the grid and read a default tile with
                    // CornerWaves false: with Width 3, the right corners of tile 2 get amplitude
                    // 0.
                    SceneWaterTile sample = columns < water.Width && rows < water.Height
                                          ? tiles[rows * water.Width + columns]
                                          : default;
                    // Each vertex follows the 8-float World layout: position at 1024 units per
                    // tile and wave rest height, tile coordinates, amplitude, then the wave's x
                    // and z speed.
                    int i = corner * 8;
                    (corners[i], corners[i + 1], corners[i + 2]) = (columns * 1024f, wave.Rest, rows * 1024f);
                    (corners[i + 3], corners[i + 4]) = (columns, rows);
                    corners[i + 5] = sample.CornerWaves ? wave.Amplitude : 0f;
                    (corners[i + 6], corners[i + 7]) = (wave.SpeedX, wave.SpeedZ);
                }
                // The same corners array is refilled for every tile before it is added.
                builder.Add(corners, indices, (nint) textures.White, (nint) textures.White, MeshStyle.Water, Facing.Both);
            }
        }
        return builder.IsEmpty ? null : builder.Build(gpu, uploads);
    }
}
