namespace QUAVIRA.Core.Collision;

/// <summary>One non-empty leaf crossing the segment: the leaf node, where the segment actually touches it
/// (clipped to the current half-space by the splits above it), and the splitting plane of the edge from the
/// previous crossing so far to this one's entry — the face a bounce mirrors across.</summary>
public interface IHullVisitor
{
   /// <summary>
   /// Called once per non-empty leaf. start and end are already clipped to that leaf, and plane is
   /// the face a bounce mirrors across.
   /// </summary>
   void Visit(short node, int plane, Vec3 start, Vec3 end);
}
