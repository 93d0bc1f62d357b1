namespace QUAVIRA.Core.Creatures;

/// <summary>The member status flags (completenessar.h): obj->monsterInfo.status, the headway bits ORed
/// into the character sheet and read by members and the picture alike.</summary>
public static class CreatureStatus
{
   /// <summary>
   /// Masks over status. 0x1, 0x10 and 0x40 are not named here; leave their bits as they are.
   /// </summary>
   public const int ResistBoost = 0x2;   // ST_RESIST
   /// <summary>
   /// Both split tiles and earthquakes test this bit, so changing its meaning affects both.
   /// </summary>
   public const int FireProof = 0x4;     // ST_FIREPROOF — split tiles and earthquakes both ask
   public const int Reflects = 0x8;
   public const int Reckless = 0x20;     // ST_RECKLESS — battlejp guards the forward lunge on it
   public const int CheatsDeath = 0x80;  // ST_CHEAT_DEATH — DEATH.C's second ladder: mounts don't break out of stone
}
