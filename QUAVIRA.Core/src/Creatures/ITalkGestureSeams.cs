namespace QUAVIRA.Core.Creatures;

/// <summary>What <see cref="WW.Core.PartyMovement.TalkGesture"/> reads from the consumer: the creatures'
/// animation sets and the sequence the gesture performs (the Non-Player talk action's own 0..17 table,
/// MEMACT.CPP). Surfaced for application wiring; the native branch reaches the former through
/// CanSee and swearing() directly (tracking.cpp/speaking.cpp).</summary>
public interface ITalkGestureSeams
{
   IAnimationSets Animations { get; }

   /// <summary>
   /// The current sequence, from the talk action's own 0..17 table and not the fixed
   /// AnimationSequences numbers.
   /// </summary>
   int PoseAnimation(int mon);    // mon.animationEngine.sequence
}
