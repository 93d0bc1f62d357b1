namespace QUAVIRA.Core.Creatures;

/// <summary>Which ack one of the four callback tables carries (CALLBACK.C DeedResponse): the stealing path,
/// the launcher/spell choices and item use — the rest of the acks are the languages' business.</summary>
public enum DeedAck
{
   /// <summary>The fight ladder — tfi_fight1/tfi_attack3/tfi_attack1, the same deed-done.</summary>
   Fight,

   /// <summary>The cast ladder (tfi_use1/tfi_absorb_used) — spells used the same conclusion path, the
   /// frame run rest resuming from deeds.casting rather than deeds.stationary.</summary>
   Spell,

   /// <summary>
   /// The four values stand for the four callback tables. Adding one needs a table of its own
   /// behind it.
   /// </summary>
   Use,
   Steal
}
