namespace QUAVIRA.Core.Creatures;

/// <summary>The fixed sequence numbers of anims.h: "engines are expected to have the minimum". The
/// Animations/ sets map these onto each creature's own numbering (SwingAnimation, SA_*) because a set
/// need not cover them all.</summary>
public static class AnimationSequences
{
   /// <summary>
   /// These are fixed engine numbers and are not contiguous. Map them through a creature's set
   /// before playing, because a set may lack some.
   /// </summary>
   public const int Idle = 0;         // SEQ_IDLE  = SA_IDLE1
   public const int Wound = 20;       // SEQ_WOUND = SA_HIT
   public const int Death = 25;       // SEQ_DIE
   public const int DeadDown = 26;    // SEQ_DEADDOWN
   /// <summary>
   /// Only sets that define a ready stance have this, and the number belongs to that set's own
   /// numbering.
   /// </summary>
   public const int Ready = 47;       // SA_READY_WEAPON (only sets that have one — the "engine" set's own numbering)
}
