/*
 * Immutable camera state: position vector, view matrix and zoom factor.
 */
namespace QUAVIRA.HostApi;

public readonly record struct SceneCamera(
    SceneVec3 Position,
    SceneMatrix ViewMatrix,
    float Zoom
);
