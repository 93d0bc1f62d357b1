/*
 * Per-tile water data: a byte wave number and a corner-waves flag.
 */
namespace QUAVIRA.HostApi;

public readonly record struct SceneWaterTile(byte Wave, bool CornerWaves);
