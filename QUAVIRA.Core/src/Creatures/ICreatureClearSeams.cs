using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>What DeleteCreatureArrays reaches each creature's old library module for — the free
/// functions OF the module, which own their own cross-structure proofs (MAGIC.C/SOUNDANIMS.CPP's
/// module split, Session 25): the monster's release-time trigger cleanup (MONSTER.C; its hold/grasp
/// guard), the NPC slot's per-map table wipe (NPCS.CPP; the straight-line dispatch wrapper is the
/// seam implementation's business), and the host retarget of each attack-queue entry (ATTACK.C).</summary>
public interface ICreatureClearSeams
{
   void DeleteHoldTriggers(int mon);                // DeleteHoldTriggers
   /// <summary>
   /// Only for flagged NPC slots; ActiveNpcs lists them.
   /// </summary>
   void NpcDone(int mon);                            // NPCsDone (only for flagged npc slots)
   System.Collections.Generic.List<int> ActiveNpcs { get; }
   void ClearAttackQueue(int mon);                  // ClearAttackQueue
   void FreeAttachments(int mon);                    // FreeChildren (only for slots with an obj)
   void RemoveFromObjectList(WorldObject body, Vec3 place);   // RemoveFromObjectList
   void RemoveFromRegistry(WorldObject body);        // RemoveFromRegistry
   /// <summary>
   /// Null for slots born without an object. FreeAttachments and the list and registry removals
   /// apply only where this is non-null.
   /// </summary>
   WorldObject? ObjectOf(int mon);                    // monsters[mon].obj — null for born-null slots
   void FreeObject(int mon);                          // FreeObject(obj->handle, obj) — the background pipeline's memory release
   /// <summary>
   /// A target handle, not a slot index. The property has no setter, so ClearTarget is the way to
   /// reset it.
   /// </summary>
   uint Target { get; }                              // monsters[mon].target — the slot's target handle (clear path clears it through the seam)
   /// <summary>
   /// Clears only the attacker's serials, through the setter.
   /// </summary>
   void ClearTarget();                               // ClearTarget — the attacker's SERIALS only (MONSTER.C), through the setter
}
