namespace QUAVIRA.Core.Creatures;

/// <summary>The per-creature animation lookups MemberAnimations (anims.cpp) answers from objectsAnimsArrays:
/// the SA_* row lookups (-1 where the creature has no such sequence or no set at all) and the member running
/// surface speed, sequence and jump sequences.</summary>
public interface IAnimationSets
{
   /// <summary>
   /// Check this before a lookup. The SA_* lookups also answer -1 when the creature has no such
   /// sequence or no set at all.
   /// </summary>
   bool HasAnimation(int mon, int sequence);

   /// <summary>
   /// Returns -1 for a missing sequence, and PlayAnimation should not be given -1.
   /// </summary>
   int ReadyAnimation(int mon, int sequence);      // SA_READY_WEAPON
   int SwingAnimation(int mon, int sequence);      // SA_SWING
   int ThrowAnimation(int mon, int sequence);      // SA_THROW
   int BowAnimation(int mon, int sequence);        // SA_BOW
   int DeathAnimation(int mon, int sequence);      // SA_DIE
   int DeadDownAnimation(int mon, int sequence);   // SA_DEAD_DOWN
   int WoundAnimation(int mon, int sequence);      // SA_HIT
   int BlockAnimation(int mon, int sequence);      // SA_BLOCK1
   int StealAnimation(int mon, int sequence);      // SA_STEAL
   int UseAnimation(int mon, int sequence);        // SA_USE_ITEM
   /// <summary>
   /// Chooses among count sequences starting at first. For casting that is four idle variants.
   /// </summary>
   int AnimationVariant(int mon, int first, int count);   // variant A_IDLE1 (-3, four) for casting (anims.cpp Animate)

   int WalkSequence(int mon);                      // com_walkSequence — what running the matrices plays
   int RunSequence(int mon);                       // com_runSequence — the frame run GoSomewhere orders
   /// <summary>
   /// Forward take-off, except when the creature is about to die.
   /// </summary>
   int TakeOffSequence(int mon);                   // JUMP1 forward, unless the creature is about to die
   int LandingSequence(int mon);                   // JUMP2

   /// <summary>
   /// Takes only a sequence and no creature, so the answer is the same for every set.
   /// </summary>
   bool IsReadyStance(int sequence);
   /// <summary>
   /// next, third and fourth follow sequence in that order; one left out is -1, none.
   /// </summary>
   void PlayAnimation(int mon, int sequence, int next = -1, int third = -1, int fourth = -1);
   void QueueAnimations(int mon, int second, int third, int fourth, int fifth);
   void EndWalk(int mon);
}
