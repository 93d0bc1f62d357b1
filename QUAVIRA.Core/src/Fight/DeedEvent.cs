namespace QUAVIRA.Core.Fight;

/// <summary>One decoded creature deed-ack: the creature's slot and animation sequence, whether the target's
/// engine sees the deed, the target the order is stored with, the deed's kind and its own argument.</summary>
public struct DeedEvent
{
   public int Creature;
   public int Sequence;
   /// <summary>
   /// An int flag for whether the target's engine sees the deed.
   /// </summary>
   public int Seen;
   public int Target;
   public int Kind;
   public int Argument;
}
