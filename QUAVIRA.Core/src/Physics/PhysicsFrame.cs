namespace QUAVIRA.Core.Physics;

/// <summary>
/// Per-frame constants of the physics base world: frame time, gravity,
/// swim sink and jump velocity. Callers dividing by `FrameTime` must
/// guard against the host reporting 0 elapsed seconds.
/// </summary>
public readonly record struct PhysicsFrame(float FrameTime, float Gravity, float SwimSink, float JumpVelocity);
