using QUAVIRA.Core.Collision;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Physics;

/// <summary>One turning object to restore and the stated flags.</summary>
/// <param name="Flags">What running it still reports for the object.</param>
/// <param name="Ship">Its stored motion, to write back into the physics.</param>
public sealed record SavedTurning(uint Flags, ShipMotion Ship);
