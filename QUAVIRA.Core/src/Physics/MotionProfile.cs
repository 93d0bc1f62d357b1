/*
 * An immutable value type of seven floats, compared field by field.
 */
namespace QUAVIRA.Core.Physics;

public readonly record struct MotionProfile(
    float From, float To, float Distance, float Acceleration,
    float Time, float Direction, float Speed);
