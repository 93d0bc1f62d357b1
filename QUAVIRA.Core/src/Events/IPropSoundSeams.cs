namespace QUAVIRA.Core.Events;

/// <summary>Starts and stops a prop's sound.</summary>
public interface IPropSoundSeams
{
   /// <summary>
   /// Returns the voice that Stop needs.
   /// </summary>
   int Play(int sound, int loop, QUAVIRA.Core.Sound.SoundPlace place, int who, Vec3 at);
   void Stop(int sound, int voice);
}
