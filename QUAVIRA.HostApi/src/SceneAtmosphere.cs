/*
 * Immutable scene lighting and sky settings compared by value; fog color, fog percent and world
 * clock are required, and the rest default to zero or false.
 */
namespace QUAVIRA.HostApi;

public readonly record struct SceneAtmosphere(
    SceneColor FogColor,
    int FogPercent,
    int WorldClock)
{
    public int WavePhase { get; init; }
    public int SkyType { get; init; }
    public bool Underwater { get; init; }
    public bool HasSky { get; init; }
    public SceneColor SkyColor { get; init; }
    public int SkyPercent { get; init; }
    public float StarBrightness { get; init; }
    public float LightFullOff { get; init; }
    public float LightFadeOff { get; init; }
    public float YonDistance { get; init; }
    /// <summary>
    /// Named tuple pairing a starting column with a color.
    /// </summary>
    public (int StartColumn, SceneColor Color) SkyDim { get; init; }
}
