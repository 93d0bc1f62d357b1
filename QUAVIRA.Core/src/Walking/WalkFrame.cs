/*
 * Bundles one frame's timing and control settings into a single immutable value.
 */
namespace QUAVIRA.Core.Walking
{
	public readonly record struct WalkFrame(
		int FrameMs,
		int UpdateFrequency,
		float FrameSeconds,
		bool CrushTick,
		bool HereIsAuthority,
		int Spoke,
		int SteeredMember,
		bool SteeredHasOrder,
		bool Ramping);
}
