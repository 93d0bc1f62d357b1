using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Creatures;

/// <summary>The monster engine's concrete seams — shared by the monster tick (BACKTASK.CPP, the four
/// clocks + UpdateMonster), the NPC tick (NPC.CPP) and the member-shaped members-mode mirrors (the twins
/// of UpdateMonster/UpdateNpcMonster on the member's own fields, Session 22). <see cref="Walk"/>
/// dispatches the walking record (WALK.H) the same way; everything else is a leg named by what it
/// does, not by which file it came from.</summary>
public interface ICreatureWorldSeams
{
   bool SensePhysics(int sub);
   /// <summary>
   /// Null when no walk record results for this turn.
   /// </summary>
   WalkMove? Walk(int mon, int sub, bool headChanged);   // WALKING.H's union — the walkers that hold the
                                            // WALK_TYPE_MONSTER arm: Items says its RunItem
                                            // corpse walk is the native's trivial subset,
                                            // neutral (Session 26)
   bool CanSee(int mon, int target);                 // CanSee (STEALTH.C)
   (int Mode, int Animation) Move(WalkMove move);       // PracticalMonsterMove: advance along the walk's response
   /// <summary>
   /// A no-op in single player.
   /// </summary>
   void NetState(int mon);                      // NetState — proxy write (Session 29); singleplayer no-op
   void NetAfflictions(int mon);
   void NetFade(int mon);
   void NetPush();                              // NetPush — every counter just pushed (go_down, membership)
   /// <summary>
   /// Computed once, after the member walk, so read it after Walk.
   /// </summary>
   int DyingAnimation(int mon);                  // AI's dyingAnimation, computed once after the member walk
   void Eyes(int mon, int frame);                // UpdateMonsterEyes: graph data at (type GRAPH_EYES, i)
   void Shadow(int mon);                         // UpdateShadowPosition — the blob follows place; remount, vanish and the prop slide move it too (SHADOW.CPP)
   void VanishRemove(int mon);                   // VanishMonster's removal half: flags, shadow, effect/entrance/attack deletion, grave
   /// <summary>
   /// Runs both before death and after grave dismissal.
   /// </summary>
   void Bubbles(int mon);                        // MakeSomeSplashes — the member's loop runs before death and after grave-dismissal
   void PushedObjects();                         // TestForPushedObjects — the per-frame carry sweep (MISCEVTS.CPP)
   /// <summary>
   /// Applied once per turn and for the first rider only.
   /// </summary>
   void MountFollows(int mon, int mount);        // ProcessMonsterMove's mount-drift correction (applied once per turn, the first rider only)
   /// <summary>
   /// For a path that went null mid-walk, for example when a prop removed it.
   /// </summary>
   void PathDropped(int mon);                    // membership recovery: AI's path read NULL mid-walk (a prop yanked it) — AbortMonsterMove's native half
   /// <summary>
   /// Sight goes through the evil-terrain line test, so such terrain can block what open air would
   /// let through.
   /// </summary>
   bool NpcSees(int mon, int leader);            // NPCCanSee — the setaside predicate through LineBlockedByEvilTerrain
   void NpcGreets(int mon, int leader);          // GreetLeaderFrom
   /// <summary>
   /// Carries the creature while in the air and plays the landing sound.
   /// </summary>
   void Land(int mon);                           // UpdateMonsterLandingStatus — in-air carry and the landing SFX
}
