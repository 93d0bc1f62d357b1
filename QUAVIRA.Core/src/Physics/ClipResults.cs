using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

/// <summary>What sits where an enforced move ended: the floor there.</summary>
/// <param name="Type">The kind of floor found.</param>
/// <param name="Normal">Its normal away from it.</param>
/// <param name="Distance">The distance to the plane.</param>
public readonly record struct FloorContact(int Type, Vec3 Normal, float Distance);

/// <summary>One pass of a turning move: where it ended, against what, and the floor there.</summary>
/// <param name="End">The pass's final position.</param>
/// <param name="Flags">The pass's own clip flags.</param>
/// <param name="Floor">What the pass ended resting on.</param>
public readonly record struct TurningPass(Vec3 End, byte Flags, FloorContact Floor);
