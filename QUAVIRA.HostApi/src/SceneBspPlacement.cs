/*
 * Immutable value giving a BSP id, an origin vector and min/max X and Z bounds.
 */
namespace QUAVIRA.HostApi;

public readonly record struct SceneBspPlacement(
    int BspId,
    SceneVec3 Origin,
    float MinX,
    float MinZ,
    float MaxX,
    float MaxZ
);
