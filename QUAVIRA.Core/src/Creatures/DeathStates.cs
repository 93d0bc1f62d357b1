namespace QUAVIRA.Core.Creatures;

/// <summary>Common.c's DS_* slice: the state the level-reload save reads and the re-instance comparison
/// branches on (the shape names live under the Death namespace; the killed entity has its own
/// MessageService/KilledEntity/Creatures.cs enum for the message records). Stone is the shape
/// SmashInstanceAndPlayPieces promotes a decayed prop to.</summary>
public static class DeathStates
{
   /// <summary>
   /// Short values from 0 to 3. Alive is 0, so a zeroed state reads as alive.
   /// </summary>
   public const short Alive = 0;    // DS_ALIVE
   /// <summary>
   /// A decayed prop is also promoted to Stone, so this state can appear on things that are not
   /// creatures.
   /// </summary>
   public const short Stone = 1;    // DS_STONE
   public const short Mount = 2;    // DS_MOUNT
   public const short Dead = 3;     // DS_DEAD
}
