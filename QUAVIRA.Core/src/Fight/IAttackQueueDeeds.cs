using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Fight;

/// <summary>The members-mode twin of <see cref="IAttackQueueEffectSeams"/>: ATTACK.C's eight EffectInterfaces
/// methods (the spell hit, item use, both heal verdicts, the steal outcomes, poison, give and smash
/// callers), each its own MESS_INTERFACE unit — every answer the fall-through's only is the greeting
/// member's PlayerReplies vote (EffectReceiver's handle-2 origination, Session 33; the member models
/// hold only the bad replies). This is the application dimension's husk, thinned to the model's profile:
/// the cutscene's cue carries no LOS test — per player slot: CanSeeMonster or
/// HypnotismMask and, in dark areas, <c>SPACE_IS_ILLUMINATED</c>. The member uses the old object
/// interface: the hand item's kind flags and class (the instance, when the item lacks the native's 0x1000
/// routing bit), StruckBy and the live kind (healed/given item is the bearer's 257 readback: the kind,
/// then the class on kind 257), DISARM_ITEM, the E_SHOP_KEEPER/E_BANK_KEEPER naming, the item's -1/2
/// routed pickpocket pair and the E_GOLD case. ItemUsed transmits its target creature's handle
/// (class key 1 via EncodeIndex/ReceiveIndex — the text_array
/// TEXT_ARRAY.CPP ConsumeUse idiom), so the consumer resolves it through the roster's cross-class resolve
/// and builds its PlayerObject adapter; an unresolved handle is a missing player object exactly like the
/// old empty arrays.</summary>
public interface IAttackQueueDeeds : IAttackQueueEffectSeams
{
   /// <summary>
   /// Both seen branches are the heard conversation.
   /// </summary>
   void SpellHits(int spell, int caster, int target, int at);   // SpellHitsSomething, both seen branches are the heard conversation
   /// <summary>
   /// Reports the attempt. The outcome lines come through the effect seams.
   /// </summary>
   void Steal(int thief, int victim);                     // StealHasBeenAttempted
   /// <summary>
   /// Reports the smash act itself, not the event.
   /// </summary>
   void Smash(int attacker, int victim);                  // ApplyMemberEffect's smash case — the act, not the event (FORCEL.CPP)
}
