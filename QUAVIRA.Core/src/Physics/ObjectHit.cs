namespace QUAVIRA.Core.Physics;

/// <summary>The outcome of a collision test against an object.</summary>
public readonly record struct ObjectHit(int Result, Vec3 CollisionBase,
    bool LandedOnTop, bool HitFromBelow = false);
