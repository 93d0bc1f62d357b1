namespace QUAVIRA.Core.Events;

/// <summary>Loads a sound ahead of its use.</summary>
public interface ISoundLoadSeams
{
   /// <summary>
   /// Loads ahead so a later play does not wait on loading.
   /// </summary>
   void LoadSound(int sound);
}
