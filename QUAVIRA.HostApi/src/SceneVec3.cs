/*
 * Immutable triple of float X, Y and Z values with record equality.
 */
namespace QUAVIRA.HostApi;

public readonly record struct SceneVec3(float X, float Y, float Z);
