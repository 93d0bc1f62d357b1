using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Encounters;

/// <summary>What the cutscene raises reach past itself — march past the 50-unit approach band's floor
/// (MEMBER.C), waypoint creation in the level's own AI data (CAVERN.C), the wait-order resurrect
/// (PY_func_12), wait-time held-state entries and the body-attached follow link's clears (BACKTASK.CPP),
/// who to remember calling through, the distance and water tests, the sound at the speaker, and who to
/// say the line to.</summary>
public interface IEncounterSeams
{
   ILevelAreas Areas { get; }                    // the level loader + terrain's layout tables
   int Interior(int area);                        // the area's interior link (EMPTY = none) — which_space_is_this_in's second return
   /// <summary>
   /// The current origin, which shifts and portal snaps move, so read it when needed rather than
   /// keeping it. Null when the link does not reach a member row.
   /// </summary>
   Vec3? InteriorOrigin(int area);                // the interior's CURRENT origin (GetBasePosition.z = interiorStruct.z) — the mapper's shifts and the portal snaps move it; null when the link doesn't reach a member row
   IGround Ground { get; }
   bool SpaceFree(Vec3 at, float margin, int interior);
   int WaterAt(Vec3 at);                          // GetBackGroundLeafInfo(at).contents
   bool CanSee(int interior, Vec3 from, Vec3 to);   // PointSeesPoint — blocker mask, interior clip, terrain floor
   /// <summary>
   /// Null means out of range.
   /// </summary>
   Vec3? NavigationOutOfSight(Vec3 from, int interior);   // FindNavigationPointOutOfSight — null is OUT_OF_RANGE
   /// <summary>
   /// Returns -1 when the slot array is too small, so check before using the slot.
   /// </summary>
   int CreateCreature(int kind, Vec3 at, Vec3 angles, int target, int flags);   // CreateMonster over MonsterCreationEntry (ENTRANCE.CPP) — the native CreateNPC routing, the caller's records; -1 when the slot array is too small
   /// <summary>
   /// Reuses the purged slot in place instead of taking a new one.
   /// </summary>
   int RecreateCreature(int slot, int kind, Vec3 at, Vec3 angles, int target, int flags);   // CreateMonster(type, ..., target, flags, slot) — the purged slot reused in place, same geometry idiom
   void CreatureTold(int mon, int target);        // RememberTargetInCreatureTable(mon, target, FOLLOW_ME) — the tell the spawn event closes with (CAVERN.C)
   /// <summary>
   /// Returns fallback when no target is found.
   /// </summary>
   int FindTarget(int fallback);                   // FindATarget — GenerateEncounter's N++ halting idiom (ENTRANCE.CPP)
   void Say(int member, int line, string name);   // ShowTextMessage(text, 1006, player.slotEmpty) + sprintf(str1, "%s", name) insert (SPEAKING.CPP)
}
