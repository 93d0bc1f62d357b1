using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>The NPC-AI seams that still warrant their own dimension (DECISION.md Session 30): the
/// conversation that must be open when the NPC is released (Greet/Bye), the object class queries
/// (<see cref="ItemSpells"/>), of what leaving an interior reclaims, and what one tick of
/// player-character UpKeep owes — the rest are anonymous single-call delegates on GetActionLine (the
/// corpse disposal, the ward, the obelisk transport, the courier's edges, netcode, attached fires,
/// idle-play).</summary>
public interface ICreatureAiSeams
{
   /// <summary>
   /// Returns the conversation slot. Greet and SayGoodbye still take the member index.
   /// </summary>
   int PlayerIndex(int member);                      // the conversation slot (CONNECTIO.C PlayerNumber)
   /// <summary>
   /// The conversation must be open before the NPC is released.
   /// </summary>
   void Greet(int npc, int member);                  // Converse(who)
   /// <summary>
   /// Closes the reply in effect for this member only.
   /// </summary>
   void AbortReply(int member);                      // AbortReply — the reply in effect closes

   /// <summary>ConversationWithObj(i, NO_ANSWER) then the player's NO_ANSWER sentence — used when an
   /// NPC has nothing to say to any of the party.</summary>
   void SayGoodbye(int npc, int member);

   // The server's traffic about the dialogue: the creature's state, the member's charges, the picked
   // target and the vanish.
   void NetState(int mon);   void NetCharges(int member);
   /// <summary>
   /// ClearPickedTarget takes no argument: there is one picked target, not one per member.
   /// </summary>
   void ClearPickedTarget();   void NetVanish(int mon);
   /// <summary>
   /// Spell-for-object lookups go through the item data behind this index.
   /// </summary>
   QUAVIRA.Core.Items.IItemSpellIndex ItemSpells { get; }   // spel_for_object_index (items.h) — the capability, now the item data behind the Items seam

   // death's housekeeping — dismissal, the disposal paths that reclaim the body among the await's proxies
   void ForgetAttacks(int mon);                      // the won deed order — this NPC will not attack anyone again
   /// <summary>
   /// Frees the detach lists and the occupant, as part of death's housekeeping.
   /// </summary>
   void FreeAttachments(int mon);                    // FreeChildren(obj) — the detach lists and the occupant
   /// <summary>
   /// Takes the world object, not the slot, so it still applies after the slot's fields are reset.
   /// </summary>
   void LeaveInterior(WorldObject obj);              // ConvertWorldObjectFromInterior
   /// <summary>
   /// The tile counterpart of LeaveInterior; a body that needs leaving both needs both calls.
   /// </summary>
   void LeaveTile(WorldObject obj);                  // ConvertWorldObjectFromTile
}
