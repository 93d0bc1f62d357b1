namespace QUAVIRA.Core.Collision;

// Result of one collision pass for a path step.
public readonly record struct MoveResult(
    MoveFlags Flags,
    Vec3 End,
    int HitPlane,
    int HitModel,
    bool FromBehind,
    Vec3 Normal);
