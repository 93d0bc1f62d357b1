/*
 * Round-trips a PortalState through a SpellWorld: ApplyTo writes the saved arrays in,
 * PortalState.Of reads them back, and all four arrays must match.
 */
using QUAVIRA.Core;
using QUAVIRA.Core.Fight;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>The portal set the spells keep, as a save carries it in and out.</summary>
public class FightPortalTests
{
    [Fact]
    public void A_saved_portal_set_restored_into_the_spells_world_comes_back_out_unchanged()
    {
        int[] flags = new int[16];
        Vec3[] bases = new Vec3[16];
        // Only the last entry of each array is set, so a copy that dropped or shifted the final
        // slot would fail.
        flags[15] = 1;
        bases[15] = new Vec3(1f, 2f, 3f);
        int[] returns = [0, 0, 0, 0, 0, 1];
        Vec3[] homes = new Vec3[6];
        homes[5] = new Vec3(-4f, 5f, 6f);
        var saved = new PortalState(flags, bases, returns, homes);
        var world = new SpellWorld();

        saved.ApplyTo(world);
        PortalState again = PortalState.Of(world);

        Assert.Equal(flags, again.Flag);
        Assert.Equal(bases, again.Base);
        Assert.Equal(returns, again.HomeReturn);
        Assert.Equal(homes, again.Home);
    }
}
