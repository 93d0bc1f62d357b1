using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

/// <summary>What moving a creature between BSPs reaches for: the level's areas, the BSP origin, a free
/// space, the grid and the collision base, the mount, the sky and the tell.</summary>
public interface IBspTranslationSeams
{
   ILevelAreas Areas { get; }
   Vec3 Origin(int bsp);
   /// <summary>
   /// False when no space of radius fits near point; offset then gives no placement.
   /// </summary>
   bool FindValidSpace(int bsp, Vec3 point, int radius, out Vec3 offset);
   /// <summary>
   /// Leave the grid before the move and enter it after, so the creature is never filed twice.
   /// </summary>
   void LeaveGrid(int creature);
   void EnterGrid(int creature);
   void PlaceCollisionBase(int creature);
   void SyncCreatureObject(int creature);
   void Mount(int creature);
   void ResetSky();
   void TellTranslate(int creature);
}
