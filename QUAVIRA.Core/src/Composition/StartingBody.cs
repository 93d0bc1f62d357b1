using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// A body's first posing, as its file reads it: position, physics state, fall time,
/// visibility, model lift and radius, whether it stands on the grid, and whether its
/// shadow is gone.
/// </summary>
public readonly record struct StartingBody(
    Vec3 Position,
    PhysicsState State,
    float FallTime,
    byte Visible,
    float ModelLift,
    float ModelRadius,
    bool OnTheGrid,
    bool ShadowGone = false);
