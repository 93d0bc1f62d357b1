namespace QUAVIRA.Core.Collision;

// Result of the special move state machine.
public readonly record struct SpecialMoveResult(
    MoveFlags Flags,
    Vec3 To,
    Vec3? Direction,
    int FloorPlane);
