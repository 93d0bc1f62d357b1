namespace QUAVIRA.Core.Creatures;

/// <summary>The calls the manager's allocator/deallocator also make — but through their OWN modules,
/// which now own the work (Session 25): MonsterSetShadowTexture (the shadow/pooled-shade cache),
/// InitAnts and the demon tables (CreatureEntrance), GetRidOfRotationObjects, and the NPC table loader's
/// NPCsDone (Npcs.cs). What remains here is exactly the cross-module glue with no C module of its own.
/// <see cref="ForgetObject"/> is the byte-identical twin of ANIMATE.C's ForgetObject, whose comment
/// block already defines it:
/// clears just obj->object when something else owns the handle.</summary>
public interface IMonsterLifecycleSeams : IMonsterRemovalSeams, ICreatureClearSeams   // DeleteMonsterArrays rides both legs: the release MonsterLeavesInterior omits shares InitAVacantMonsterSlot's clear, and the plain DeleteMonster the other three sites ride still runs all nine through the intersection — neither set shrinks
{
   void InitAnts();                          // InitThoseAnts
   /// <summary>
   /// Clears only the object field, for when something else owns the handle. FreeObject would
   /// release the handle itself.
   /// </summary>
   void ForgetObject(int mon);                       // ForgetObject
   /// <summary>
   /// Only for NPC-only slots whose npc kind is not 0xFF.
   /// </summary>
   void NpcTablesDone();                     // NPCsDone — only on the flagged npc-only slots (monster.npc && npc.kind != 0xFF)
   /// <summary>
   /// Releases the four pooled shade handles and zeroes them, only on the last demon destruction.
   /// </summary>
   void FreeShadowTextures();                // FreeMonsterShadowTextures's RemoveLoadedObjectTexture pair — the pooled-shade cache's four handles, zeroed on the last demon destruction (skeleton 000a4396)
   /// <summary>
   /// Only the 0/NULL case of the routine is modelled.
   /// </summary>
   void FreeRotationTree(uint handle);       // GetRidOfRotationObjectsIn(monster.rotation) — only the 0/NULL routine is modelled (DYNAMIC.CPP)
}
