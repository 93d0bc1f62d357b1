/*
 * Immutable colour built from three byte channels, each in 0–255.
 */
namespace QUAVIRA.HostApi;

public readonly record struct SceneColor(byte R, byte G, byte B);
