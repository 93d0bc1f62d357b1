/*
 * Pairs a moving object with its previous position, radius and mode.
 */
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Walking
{
	public readonly record struct WalkMove(WorldObject Object, Vec3 OldPosition, float Radius, byte Mode);
}
