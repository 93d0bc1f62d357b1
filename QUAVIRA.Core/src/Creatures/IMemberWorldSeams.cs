using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Creatures;

/// <summary>The member-shaped engine seams: the clock (monStuff), hiding and running effects
/// (stealth.cpp, effects.cpp simple case), and DeleteMonsterTriggers' home between the two allocators.
/// Everything beyond these six — UpdateMonsterTask, StartMemberQueuedActions, the way-finding detour and
/// the deed smoke — bottoms out further in and is routed by its own session (the Pool has no live
/// callers in the 107 levels, CAVERN.C; the ReQuiver hook rides the fight ladder in members mode,
/// COMBAT.C).</summary>
public interface IMemberWorldSeams : ICreatureWorldSeams
{
   /// <summary>
   /// The per-turn member clock; it runs once per turn.
   /// </summary>
   void CharacterUpkeep(int member);                            // MemberUpKeep — the per-turn member clock
   /// <summary>
   /// Runs on both exits of the walk. The latch sound is deleted on the next quiet tick.
   /// </summary>
   void LatchTold(int member);                 // handle2/target2 resolved: the walk latched on (the old latch message)
   /// <summary>
   /// True when the first unclaimed attack is a slow-combat order and no order is earned. The march
   /// check is then cleared and the turn paths on its own.
   /// </summary>
   bool March(int member);                      // march(): this member's first unclaimed attack is a slow-combat order, appointed/repeated, and no order is earned — the march check is cleared and the turn pathed on its own power (skeleton.cpp, NPC_health:50 — 1999/0)
   /// <summary>
   /// Clears sticky and movementAction before executing, so an order never starts with a leftover
   /// move.
   /// </summary>
   void ExecuteOrders(int member);               // ExecuteMemberOrder first-touch: record on_the_way, set player.sticky=0 and movementAction=0, execute
   void FollowOrders(int member);               // the route re-verify, the target lookup, the furthest-reachable-point selection, and the intermediate walk building (STATE.CPP) — the member half of what MonsterFollowMemberOrder performs for the monster
   /// <summary>
   /// The member mirror of the monster walk. Null when no walk record results.
   /// </summary>
   System.Nullable<WalkMove> WalkOrdered(int member, int sub, bool headChanged);   // MemberProcessWalkingBackground (WALKING.CPP) — MonsterProcessWalkingBackground's mirror on the member's fields
   int PlayerIndex(int member);                  // PlayerNumber — the slot's serials do the native serial search

   /// <summary>ExecuteMemberOrderBackground's validity gate (STATE.CPP): writes resurrect.valid the native
   /// way (non-party targets die outright). Exists so <see cref="IMemberTurnSeams"/> stays the module
   /// interface its folded/left-behind classification assumes.</summary>
   bool ActionInvalid(int member);

   /// <summary>The five deed callbacks' native relator halves (CALLBACK.CPP): slot target commit, interface
   /// handle rewrite, slot action settle and the conversation close. Exists so the module interface the
   /// folded/left-behind classification assumes stays the file it was named after.</summary>
   void DeedTold(int member, DeedAck ack);
   void ReadyIdle(int member);
   /// <summary>
   /// Tears down a stacked-order clear in reverse order, together with item wear and the path it
   /// destroys.
   /// </summary>
   void OrdersCleared(int member);                 // the animation-engine teardown of a stacked-order clear (clear_to_order_index's reverse loop, STATE.CPP), item wear, and the path destruction UpdateQueueAndCamera bundles with it — the one mid-run libraries-section exception (the inverse of MemberUpKeep's placement)
   void DragProp(int member, int prop);          // ExecuteMemberOrderBackground's vampire go-forward side effect — FORCEL.cpp's 5.8-local family
   void NpcsNotice(int member);                  // BACKTASK.CPP's UpdateMemberForNpcs within-radius half — ApproachWithoutPath/WatchStories/EndRide through GreetLeaderFrom
   /// <summary>
   /// Skipped while an evil trigger is present; presses are spaced 8 or 32 apart.
   /// </summary>
   void HoldTrigger(int member);                 // BACKTASK.CPP's UpdateMemberHoldTrigger — EvilTriggerIsPresent (the skip), PressTrigger, 8/32 between presses, SlideMember
   /// <summary>
   /// Also rolls back through doors and restores the turn-left state, so the member's place can
   /// change even when the move stops.
   /// </summary>
   int MoveOrdered(WalkMove move);                 // MEMBER.CPP's MoveMember run pair — OutOfObjectList, FindEvilTerrain (in water, outside, == member no-test)/StartMove, the door rollback, PlaceBaseAt, SendPiti, GoDown's turn-left restore, ValidateBaseInSector, the stop/wind/water sound cases
}
