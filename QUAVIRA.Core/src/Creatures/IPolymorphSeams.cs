using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>What PolymorphMember reaches outside monster.cpp: the save's model id; the member costume's
/// process pair and the costume-store and head vector (misc.cpp); the damage clock's mirror (combat.cpp);
/// the shared self-model removal (death.cpp); the BODY.CPP marker idiom; the Fade family the lifecycle
/// already routes through; the bubble spawn UpdateMonsterStuff owns; and damage.cpp's object placement
/// homes. The char overlays, the sound rolls, the manaImpurity re-index and the save byte are
/// application concerns.</summary>
public interface IPolymorphSeams
{
   /// <summary>
   /// Read before the re-skin, so the save keeps the model the member had.
   /// </summary>
   int MemberModel(int member);                 // misc.model = player.model — the save's id written before the re-skin
   void RemoveModel(int mon);                    // the polymorph's type-14 reset ladder (flags off, then RemoveOldModel, death.cpp)
   /// <summary>
   /// The costume load is destructive; the portrait is then rebuilt from the loaded model.
   /// </summary>
   void ReplaceModel(int mon, int kind);         // ChangeMemberModel (misc.cpp): destructive costume load to 258, then ChangeMemberPortrait from the loaded model
   /// <summary>
   /// Null for kinds with no object. ModelHeight needs a body, so check for null first.
   /// </summary>
   WorldObject? ObjectOf(int mon);                // CheckModelDims' body object — null on no-object kinds
   float ModelHeight(WorldObject body);          // the model bay's measure_object_dimensions max y
   void AddToObjectList(WorldObject body, Vec3 place);   // AddObjectToObjectList: the state part's bubble radius / lair check
   void Dress(int member);                       // ChangeMemberCostume DRESS_CLEAN, justReloaded gating
   void ReadPortrait(int member);                 // ReadMemberPortrait — misc.cpp's exact position; null is the native nothing-found free
   void SnapPicture(int member);                  // SnapMemberPicture — also Session 30's GetMemberPicture, same call-whole
   /// <summary>
   /// Called exactly once.
   /// </summary>
   void UpdateCardCycle();                       // UpdateCard() called exactly once
   void SetGraphObject(int mon);                                    // the Fade family
}
