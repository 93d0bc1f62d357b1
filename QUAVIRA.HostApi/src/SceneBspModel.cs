/*
 * Immutable value pairing a BSP id and model number with a rotation matrix and an offset vector.
 */
namespace QUAVIRA.HostApi;

public readonly record struct SceneBspModel(
    int BspId,
    int Model,
    SceneMatrix Rotation,
    SceneVec3 Offset
);
