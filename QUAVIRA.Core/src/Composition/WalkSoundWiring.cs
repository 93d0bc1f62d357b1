using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.World;
namespace QUAVIRA.Core.Composition;

/// <summary>Walk's voice places: a creature is where its record is, a prop where its level object is;
/// and a sound runs for its file's length.</summary>
public static class WalkSoundWiring
{
    /// <summary>
    /// Creatures are placed only for slots 0 to 199 that are in use. Other creatures, unknown props
    /// and other places give null. A sound with no length function lasts 0 ms.
    /// </summary>
    public static WorldSounds Make(SoundCues cues, CreatureTable roster, ObjectWorld world, StartingGame start)
        => new(cues,
            (place, obj) => place switch
            {
                SoundPlace.Creature or SoundPlace.CreatureSpeech
                    when obj >= 0 && obj < 200 && roster[obj].InUse != 0 => roster[obj].Position,
                SoundPlace.Prop => world.TerrainObjects.GetValueOrDefault(obj)?.Position,
                _ => null,
            },
            sound => start.SoundLengthMs?.Invoke(sound) ?? 0);
}
