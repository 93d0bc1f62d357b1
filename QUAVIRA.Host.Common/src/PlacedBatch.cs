namespace QUAVIRA.Host.Common;

/// <summary>A batch placed in the scene: shared geometry, its own placement -- the rotation,
/// the offset and the brightness it is drawn with.</summary>
public readonly record struct PlacedBatch(
    QUAVIRA.Runner.Assets.MeshBatch Batch,
    QUAVIRA.HostApi.SceneMatrix Rotation,
    QUAVIRA.HostApi.SceneVec3 Offset,
    float Brightness);
