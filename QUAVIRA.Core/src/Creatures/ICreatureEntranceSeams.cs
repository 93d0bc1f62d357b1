using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>The application halves SetMonsterType's type branches lean on: the model library's roster
/// sections (monstertype.cpp MonsterLoadNoLibrary — an insectoid variant, the cube, an NPC's raft, the
/// ant tables), hang_item_on_creature's locked dispatches (merchant sack/pole, the electric bird's lamp),
/// and the blueprint's application half the creature types share (CreateMonster). The base library of
/// monsterLibrary, the kind tables (this file) and the animation tables (ObjectAnimations.PerCreature,
/// Session 28) are application tables, not seams.</summary>
public interface ICreatureEntranceSeams
{
   /// <summary>
   /// Resets indices, timers, targets, status, effects, extra, children and flags, so a reused slot
   /// starts from empty.
   /// </summary>
   void Clear(int mon);                     // ClearMonster — indices, timers, target/fleeingFrom, status/effects, extra, children, flags→HiddenMonsterProperty
   void LoadRecord(int mon, int kind);      // LoadMonsterRecord — the req parts structs (b.cpp: 7000..7019 only)
   void LoadBody(int mon, int kind, Vec3 angles);   // LoadMonsterObject — the model, angles scaled by extra, status from the header, animation table
   void Init(int mon, int kind, Vec3 at, Vec3 angles);   // InitMonsterObject — object, config, demon alpha, pose/textures, type bits
   /// <summary>
   /// Only the quests' cube marker with adjust height 0 reaches here.
   /// </summary>
   Vec3 AdjustBase(Vec3 at);                // the waist-line land adjust — only the quests' cube marker (adjust_height 0) reaches here
   /// <summary>
   /// Inserts into the list on the first instance and only re-places afterwards, so a re-instance
   /// never inserts twice.
   /// </summary>
   void File(int mon);                      // CreateInObjectList on first instance, else PlaceBaseAt — one state store, no re-insertion
   /// <summary>
   /// First instance only. A re-instanced creature keeps the loot handling it already had.
   /// </summary>
   void MakeLoot(int mon);                  // MakeMonsterLoot on first instance only — entrance.cpp gates re-instanced loot handling
   void Dress(int mon, int flags);          // ChangeMonsterCostume — merchants, musicians, thieves, hand-held lamps (procedur.cpp)
   /// <summary>
   /// Null unless there is an object and it landed.
   /// </summary>
   WorldObject? Body(int mon);              // body.Object = monsters[mon].obj && landIt
   bool MayWaitUnderGround(int mon);        // the coffin: no underWaterPresentationY in the mine
   void Hold(int mon, float radius);        // hold_object_in_place_test
   int ReadyAnimation(int mon, int cause);  // GetMonsterAction(.., item_pickup_idle_actions_monster_can)
   int DeadDownAnimation(int mon);          // the dead_body entry per creature
   void PlayAnimation(int mon, int animation, int next);   // PlayAnimationFor 0/1, full brightness, entirety 100, 0.05
   void Fade(int mon, int direction, int level, int target, int period);   // StartFade — training dummies, thief, shop merchant
   /// <summary>
   /// Sets the NPC pacifist and sleep flags, state 0 and the holder to -1.
   /// </summary>
   void EnterNpc(int mon);                  // CreateNPC: flags → NPC_PACIFIST/NPC_SLEEP, twilight daylight check, state 0, JHolder = -1
}
