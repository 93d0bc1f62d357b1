/*
 * Holds one frame's per-phase milliseconds and allocated bytes, collection counts, pause, uploads
 * and movement, and sums totals on demand.
 */
namespace QUAVIRA.Host.Common;

public sealed partial class FrameTimes
{
	/// <summary>Where one frame's milliseconds went.</summary>
	public readonly record struct Frame(double[] Phases, uint GameMs, (int, int, int) Collections, double PauseMs,
		long[] AllocatedBy, int Uploaded, long TextureBytes, string What, float Moved)
	{
		/// <summary>
		/// Sums every phase on each call, so time shifted between phases leaves the total
		/// unchanged.
		/// </summary>
		public double Total => Phases.Sum();
		public long Allocated => AllocatedBy.Sum();
	}
}
