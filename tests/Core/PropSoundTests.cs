/*
 * Sets sounds on terrain objects 3 and 5, removes object 5 by its WorldObject, and checks that one
 * entry is left, belonging to object 3.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>The positional sounds that props carry.</summary>
public class PropSoundTests
{
    [Fact]
    public void Deleting_a_prop_drops_its_own_sounds_only()
    {
        var objects = new ObjectWorld();
        objects.TerrainObjects[3] = new WorldObject();
        objects.TerrainObjects[5] = new WorldObject();
        var sounds = new PropSounds(new EventWorld(null, null, new CreatureTable(), objects, null, null), new EventDeedState(), null);
        sounds.Set(3, 40, 2048);
        sounds.Set(5, 41, 2048);

        // Remove takes the object itself, not its index.
        sounds.Remove(objects.TerrainObjects[5]);

        Assert.Equal(1, sounds.Count);
        Assert.Equal(3, sounds.Table[0].Object);
    }
}
