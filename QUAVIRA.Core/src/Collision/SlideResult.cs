namespace QUAVIRA.Core.Collision;

// Result of the multi-pass slide.
public readonly record struct SlideResult(
    MoveFlags Flags,
    Vec3 From,
    Vec3 To,
    int HitPlane,
    int HitModel,
    bool FromBehind,
    Vec3 Normal,
    int FloorPlane,
    int Passes);
