namespace QUAVIRA.Core.Creatures;

/// <summary>The creature flags (monsterar.h): a = obj->flags &amp; (1..2048) | HIDDEN. Only what the
/// ported code asks of them is named; the rest stay with their owners.</summary>
public static class CreatureFlags
{
   /// <summary>
   /// Single-bit masks: combine them with | and test them with &amp;. 0x200 and 0x1000 had no name
   /// in the old flags; Marched and CanBeAttacked are the port's own bits there.
   /// </summary>
   public const int Pacifist = 0x1;             // PACIFIST_MONSTER / NPC_PACIFIST
   public const int Gone = 0x2;
   public const int SpecialKind = 0x4;          // obj->flags & 0x4 — an object kind the contact query must see (OBS tunnels)
   public const int Rider = 0x8;
   public const int RiderGone = 0x10;
   public const int Crushed = 0x20;
   public const int Vanishing = 0x40;
   public const int Hidden = 0x80;
   public const int Unseen = 0x100;
   /// <summary>
   /// A party member marching inside its leader: it breathes at the leader's height.
   /// </summary>
   public const int Marched = 0x200;
   public const int Hiding = 0x400;
   public const int RideableAnimal = 0x800;
   /// <summary>
   /// Set when a script readies the NPC (NOSET), cleared by every other mode.
   /// </summary>
   public const int CanBeAttacked = 0x1000;
   public const int Fleeing = 0x2000;           // NPC_FLEEING
   public const int Npc = 0x4000;               // NPC_PERSON — what a speech proposition asks of conn_one
   /// <summary>
   /// One bit stands for two old flags together, so setting it sets both meanings at once.
   /// </summary>
   public const int IdleWhenFreed = 0x8000;     // NPC_SLEEP+NPC_SPECIAL — FreeRider/FreeCallee's "back to idle"
   public const int LostSight = 0x10000;
   public const int JumpClock = 0x20000;
   public const int NpcBusy = 0x40000;
   public const int ChecksSurroundings = 0x80000;
   public const int FrameOnly = 0x100000;
   public const int GhostLike = 0x200000;
   public const int HasPositionOffset = 0x400000;
   public const int Gesturing = 0x800000;       // NPC_SWEARING
   public const int VanishStarted = 0x1000000;
   /// <summary>
   /// Only presentation reads this; gold and experience are skipped when it is set.
   /// </summary>
   public const int NoReward = 0x2000000;       // apless presentation only — gold and experience skipped
   public const int Mount = 0x4000000;          // NPC_HORSE
   public const int BigFlier = 0x8000000;       // NPC_PTERADON
   public const int HeldStill = 0x10000000;
   public const int Untargetable = 0x20000000;
   /// <summary>
   /// This is the highest bit that still fits a positive int. 0x80000000 is not an int constant, so
   /// a further flag needs a wider type.
   /// </summary>
   public const int AnimationModeSet = 0x40000000;
}
