/*
 * Collects the world operations the event instructions call on: reading BSP origins, navigation
 * points and ground, placing items and creatures, changing members' items and traits, hurting,
 * poisoning and curing, and moving creatures and object slots. It also covers sounds, effects and
 * messages to the members. The interface fixes only the signatures; an implementation supplies all
 * behaviour.
 */
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

/// <summary>What the event instructions do to the world: place items and creatures, change the members'
/// items and traits, hurt, poison and cure, move entities and objects, play sounds and effects, and
/// tell the members.</summary>
public interface IEventDeedSeams
{
   ILevelAreas Areas { get; }
   Vec3 BspOrigin(int bsp);
   Vec3 NavPointPlace(int bsp, int index);
   IGround Ground { get; }
   bool ObjectSpaceOk(Vec3 at, float radius, int bsp);
   int PutItem(int kind, Vec3 at, float lift, int radius, int mode);
   int MemberWears(int member, int kind);
   void RemoveItem(int member, int slot);
   void ChangeItem(int member, int slot, int kind);
   QUAVIRA.Core.Characters.ITraitQueries Traits { get; }
   void GiveTrait(int member, int trait);
   /// <summary>
   /// Unlike the other member-changing calls this returns an EventHurt, so the caller gets the
   /// hurt's outcome back.
   /// </summary>
   EventHurt Hurt(int victim, int amount, int sound, int kind);
   bool Poison(int victim, int power, int unit);
   void Cure(int creature, int cure);
   void RestoreMana(int creature);
   int DiceRoll(int a, int b, int c);
   QUAVIRA.Core.Items.IItemSpellIndex ItemSpells { get; }
   int GenerateEncounter(int target, Vec3 at, int group, int a, int b);
   void TrackTheMonsters(int encounter);
   void SpawnMonster(int target, Vec3 at, Vec3 angles, int type, float a, int b);
   void Rotate(int creature, int heading);
   void WorldMove(int creature, Vec3 from, float reach, byte mode);
   void AfterPush(bool tell);
   void MarkMount(int mount);
   void CartSound(int creature, int sound);
   int PolygonGroups(int objectSlot);
   void TellPolygons(int objectSlot, int group, int hide);
   /// <summary>
   /// From here to UpdateMatrix the calls take an object slot index, not a creature index as the
   /// calls above do.
   /// </summary>
   void ObjectLeavesGrid(int objectSlot);
   void ObjectEntersGrid(int objectSlot);
   void PlaceCollisionBase(int objectSlot);
   void RegisterOnTerrain(int objectSlot);
   void UpdateMatrix(int objectSlot);
   /// <summary>
   /// Takes a read-only list, so several moved object slots can be reported in one call.
   /// </summary>
   void TellMoved(System.Collections.Generic.IReadOnlyList<int> objectSlots);
   void RemoveObject(int objectSlot);
   void TwiddleProp(int objectSlot, int a, int b);
   int PropSound(int prop);
   void Sound(int sound);
   /// <summary>
   /// The position is nullable, so a sound can be asked for without giving a place.
   /// </summary>
   void SoundAt(int sound, int kind, int who, Vec3? at);
   void StartEffect(int effect, Vec3 from, Mat3 facing, Vec3 to, int who, int spellRow, int flag);
   void Line(EventLine line, int member, int value);
   void ShowText(int message);
   void TextMessage(int player, int message, int colour);
   void TellMember(int member, int what);
   void TellQuestFlag(int member, int flag);
}
