namespace QUAVIRA.Core.Creatures;

/// <summary>Member's UpKeep (BACKTASK.CPP), in its members-mode form. <see cref="CharacterUpkeep"/> is
/// MemberUpKeep+UpdateMemberStatusAndDamage recomposed; the walk's two exits run <see cref="LatchTold"/>
/// and the next quiet tick deletes the latch sound; <see cref="March"/>'s own-power pathing (NPC_health,
/// skeleton:50) mid-route while playing ran <see cref="ExecuteOrders"/>;
/// <see cref="FollowOrders"/> produces the walking record (WALK.H's WALK_TYPE_MEMBER arm);
/// <see cref="ExecuteOrders"/> queues earned deeds.</summary>
public interface IMemberTurnSeams : ICreatureTurnSeams, IMemberWorldSeams   // the shared legs ride the intersection (world + turn) — kernel and tick consume one explicit wiring
{
   /// <summary>
   /// Refills the quiver for living members only.
   /// </summary>
   void ReQuiver(int member);                       // QuiverArrowsPlease — the living-member lanes
   /// <summary>
   /// Updates health, reports it, plays the sound and runs the life check, so the member may be
   /// dead when this returns.
   /// </summary>
   void Hurt(int member, int amount, int sound);            // HurtMember (PLAYER.CPP's own combat.c twin): health, NetLife, the whine, LifeCheck(0)

   /// <summary>ExecuteMemberOrder's uses_item branch (PLAYER.CPP): through NonPlayerMayUseItemOnObject+use_item().</summary>
   void Use(int member, int target);

   /// <summary>ExecuteMemberOrder's vampire branch: the restore-both rule, then MVA_vampire through
   /// NonPlayerMayLatchOnObject, SetActionFor(GIA_READY+action, NULL, target), and the speech line
   /// (PLAYER.CPP) — no non-member predicate on it.</summary>
   void Bite(int member, int target);

   /// <summary>0001FC48's ordered-hide branch (60cc5fad at member+0x5e0): task-kind 2, delay floor 3,
   /// and TryHide's member route PlayerTryingToHide → AttemptToHide(i, YourHintHasBeenTaken). The order
   /// leaves ready through <see cref="DeedTold"/>'s fight-continue exemption — never through
   /// retargeting, never to a done race (the shared ordered predicates).</summary>
   void Hide(int member);

   /// <summary>MVA_special's do_special order (PLAYER.CPP): 0007aaf8-0007ab65 at member+0x65c..+0x678
   /// — the speech-mood line, NonPlayerMaySpecialOnObject, special(), and the plain sound line.</summary>
   void SpecialDeed(int member, int target, int argument);
}
