namespace QUAVIRA.Core.Creatures;

/// <summary>The countdown conditions on the member (math.h A_*): the start value is randomised
/// (SetAffliction, MONGEN.C), a nonzero co-field is noted for the server to push, and NbtFade's ants run
/// against a zero A_POISON_CLOCK.</summary>
public enum Affliction
{
   /// <summary>
   /// Values index the member's countdown fields in math.h's A_ order; reordering them mixes up the
   /// conditions.
   /// </summary>
   Asleep,             // A_ASLEEP
   Frightened,         // A_FEAR
   Silenced,           // A_SILENCED
   Paralyzed,          // A_PARAYLSIS
   Blinded,            // A_BLIND
   Insane,             // A_INSANE
   /// <summary>
   /// The three poison entries work together. Strength is the damage per tick, period and clock
   /// time it, and strength 0 means not poisoned whatever the clock reads.
   /// </summary>
   PoisonStrength,     // A_POISON_STRENGTH — per-tick damage; 0 means not poisoned
   PoisonPeriod,       // A_POISON_PERIOD — unpacked, undefended
   PoisonClock,        // A_POISON_CLOCK — the tick clock; the fade predicate
   Nauseous,           // A_NAUSEOUS
   Diseased,           // A_DISEASED
   Calmed,             // A_CALMED
   Cursed,             // A_CURSED
   Charmed,            // A_CHARMED
   ManaLow,            // A_LOW_MANA
   /// <summary>
   /// ManaHigh is 15, so a per-member table needs 16 entries.
   /// </summary>
   ManaHigh            // A_HIGH_MANA — pushed with the other five every turn
}
