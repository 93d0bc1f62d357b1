namespace QUAVIRA.Core.Collision;

/// <summary>How a segment lies about a plane (the four cases, sphere_line_intercept's convention): both ends
/// in front, both behind, or straddling one way or the other. The ray test keeps the front remainder; the
/// sphere test's winner/loser ordering depends on which side Near falls on.</summary>
public enum SegmentSplit
{
   InFront,
   Behind,
   /// <summary>
   /// A distance of exactly 0 counts as in front. A segment that starts on the plane and ends
   /// behind is therefore CrossesFromFront.
   /// </summary>
   CrossesFromFront,      // dist >= 0 at the start, < 0 at the end
   CrossesFromBehind      // dist < 0 at the start, >= 0 at the end
}
