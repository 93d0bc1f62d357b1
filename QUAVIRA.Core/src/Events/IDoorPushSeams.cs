using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

/// <summary>What a moving door leans on: the clip, the stop, the push list, the object list and the
/// terrain, and the mount.</summary>
public interface IDoorPushSeams
{
   ClipResult Clip(Vec3 from, Vec3 to, int skipModel);
   int Stop(WorldObject moving, Vec3 baseBefore);
   void AddToPushList(WorldObject o);
   /// <summary>
   /// Unfile, SetBase and File in that order move an object without it being listed twice.
   /// </summary>
   void Unfile(WorldObject o, Vec3 at);
   void SetBase(WorldObject o, Vec3 at);
   void File(WorldObject o, Vec3 at);
   void MoveOnTerrain(WorldObject o, Vec3 at);
   void Mount(int slot);
}
