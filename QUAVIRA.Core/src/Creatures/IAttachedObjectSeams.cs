using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>The work bodies the member code draws into rendered images as, and tears back down: the
/// body suite's MakeObject(model, 0, 0) at both call sites, the scale-1.0 object the costume
/// blocks hang gear on (misc.cpp CreateRaceChangeImage — simple=0, but the graph object loaded),
/// and the FreeObject the mount's flush in the preview block waits on. All three are shared:
/// the team reads the same bodies every member step already reads the same table through
/// <see cref="M:WW.Core.Physics.WorldObject.GraphData"/>.</summary>
public interface IAttachedObjectSeams
{
   /// <summary>monsters[mon].obj — the other work body the picture cycle renders alongside the graph
   /// data: its position barely tracks the render position, so its node matrices are the ones the
   /// preview needs (the cycle's wolfadoo // object-update pair reads both).</summary>
   WorldObject CreatureBody(int mon);

   /// <summary>MakeObject(model, 0, 0): a simple primitive teleported off the render position so it
   /// never draws over people.</summary>
   WorldObject MakeObject(int model);

   /// <summary>
   /// Unlike MakeObject, this object stays at scale 1.0 with its graph object loaded, which is what
   /// costume gear hangs on.
   /// </summary>
   WorldObject MakeBareObject(int model);   // the scale-1.0 object the costume places (simple=0)

   /// <summary>
   /// Ends a body from either make call. It leaves the registry and the object list and its record
   /// is returned, so the reference must not be used afterwards.
   /// </summary>
   void FreeObject(WorldObject freed);      // FreeObject who: off the registry, out of the object list, record returned
}
