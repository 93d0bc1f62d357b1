using QUAVIRA.Core;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;
using Xunit;

namespace QUAVIRA.Tests.Core;

public class TargetSearchTests
{
    [Fact]
    public void A_party_side_creature_whose_old_target_left_the_map_drops_it()
    {
        // Creature 10 fights for the party and still aims at creature 20, which is gone from the map.
        var world = new ObjectWorld();
        var me = new Creature { InUse = 1, Target = 20, TargetFlag = 1 };
        world.CreatureObjects[10] = new WorldObject { Creature = me };

        new TargetSearch(world, null!, new GameRandom(1), new TargetFacts()).Find(10, true, 10240);

        Assert.Equal(-1, me.Target);
    }
}
