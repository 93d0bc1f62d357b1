namespace QUAVIRA.Core.Creatures;

/// <summary>What a creature is doing with itself: the state the player's click and the input machine
/// switch on before they command anything. (The monsters' counterpart is MONSTER.H's "a_" values;
/// MEMACT.CPP's G 0..17 differ in numbering — nonMemberAttackOk and the death selection read these ones.)</summary>
public static class CreatureAction
{
   /// <summary>
   /// These are the GIA numbers, not the 0..17 talk-action table; reading one as the other gives
   /// the wrong state.
   /// </summary>
   public const int Ready = 0;          // GIA_READY — waiting
   public const int Walking = 1;        // GIA_WALKING
   /// <summary>
   /// A flier moves in the walking action and only its gait says it flies (the walker's fly gait),
   /// so Flying is Walking's slot, as Stealing and Smashing share theirs.
   /// </summary>
   public const int Flying = 1;         // the same slot as Walking
   public const int Attacking = 2;      // GIA_FIGHTING
   public const int Casting = 3;        // GIA_SPELLING
   public const int Using = 4;          // GIA_USING
   public const int Blocking = 5;       // GIA_WAITING_TO_BLOCK
   public const int Hurt = 6;           // GIA_INJURED
   /// <summary>
   /// Dead covers both about to die and already dead, so testing against it cannot tell the two
   /// apart.
   /// </summary>
   public const int Dead = 7;           // GIA_NO_ACTION — about to die or dead; the player is pushed back as the old stance plays
   /// <summary>
   /// 8, 9 and 11 are unused. Stealing and Smashing are both 10, so a switch cannot list them as
   /// separate cases, and a 10 alone never says which one happened.
   /// </summary>
   public const int Stealing = 10;      // GIA_PICKING — and Smashing, the same slot (the GIA enum skips 8 and 9)
   public const int Smashing = 10;      // the same slot as Stealing
   public const int Waiting = 12;       // GIA_WAITING
   public const int Held = 13;          // GIA_HELD — attacker latched on (TRY_LATCH, COMBAT.C)
   public const int Resting = 14;       // GIA_RESTING
   /// <summary>
   /// 15 is unused as well; Disarming sits at 16.
   /// </summary>
   public const int Disarming = 16;     // GIA_UNLOCKING — a pick lends its hand to a floor trap (0007c9b6)
}
