namespace QUAVIRA.Core.Physics;

/// <summary>A turning object's current swing.</summary>
/// <param name="Heave">Its height above its zero line.</param>
/// <param name="Roll">Its roll swing.</param>
/// <param name="Pitch">Its pitch swing.</param>
/// <param name="TurnDirection">The way it is turning now.</param>
/// <param name="First">One in-flight animation.</param>
/// <param name="Second">A second in-flight animation.</param>
/// <param name="Third">A third in-flight animation.</param>
public sealed record ShipMotion(
    float Heave, float Roll, float Pitch, int TurnDirection,
    MotionProfile First, MotionProfile Second, MotionProfile Third);
