namespace QUAVIRA.Core.Fight;

/// <summary>One decoded MESS_EFFECT — the outbound record EFFECT.C StartEffect sends for every effect start:
/// the creature and its animation sequence, whether it is seen, the target, the effect, its argument, what
/// it is attached to, and its flags.</summary>
public struct EffectEvent
{
   public int Creature;
   public int Sequence;
   public int Seen;
   public int Target;
   public int Effect;
   public int Argument;
   public int Attach;
   public short Flags;
   /// <summary>
   /// Flags and Pad are two shorts that together fill an int's width after Attach.
   /// </summary>
   public short Pad;
}
