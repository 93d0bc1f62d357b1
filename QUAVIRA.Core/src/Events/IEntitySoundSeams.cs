namespace QUAVIRA.Core.Events;

/// <summary>The prop sounds, played where an entity stands.</summary>
public interface IEntitySoundSeams : IPropSoundSeams
{
   /// <summary>
   /// The place the sound plays from.
   /// </summary>
   Vec3 EntityPlace(int bsp, int entity);
}
