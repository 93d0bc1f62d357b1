/*
 * Wraps raw pointers to a Width-by-Height tile grid and a wave table, and exposes both as
 * read-only spans.
 */
using System;

namespace QUAVIRA.HostApi;

/// <summary>The sea the region draws.</summary>
public readonly unsafe struct SceneWater(int width, int height, SceneWaterTile* tiles, SceneWave* waves, int waveCount)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public SceneWaterTile* Tiles { get; } = tiles;
    public SceneWave* Waves { get; } = waves;
    public int WaveCount { get; } = waveCount;

    /// <summary>
    /// A null pointer gives an empty span; otherwise the grid holds Width*Height tiles, so 4 by 3
    /// gives 12.
    /// </summary>
    public ReadOnlySpan<SceneWaterTile> TileSpan => Tiles != null ? new ReadOnlySpan<SceneWaterTile>(Tiles, Width * Height) : default;
    public ReadOnlySpan<SceneWave> WaveSpan => Waves != null ? new ReadOnlySpan<SceneWave>(Waves, WaveCount) : default;
}
