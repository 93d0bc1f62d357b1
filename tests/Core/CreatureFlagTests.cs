/*
 * Checks that the Rider flag and the Riding mount on a creature change what ActionChoices.Steal
 * gives back. A mounted rider asked for 50 gets 182, and gets 50 again once RiderSwap has moved
 * it. A HeldStill creature gets 0 even with Rider set.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>The creature flag word: the bit one rule sets is the bit another reads.</summary>
public class CreatureFlagTests
{
    /// <summary>
    /// Rider, NewRider and Mount are creature table slots; StealAsked is the action handed to
    /// Steal, and RiddenSteal is what a mounted rider gets instead.
    /// </summary>
    private const int Rider = 7;
    private const int NewRider = 8;
    private const int Mount = 9;
    private const int StealAsked = 50;
    private const int RiddenSteal = 182;

    [Fact]
    public void A_rider_swapped_off_its_mount_steals_on_foot_again()
    {
        var table = new CreatureTable();
        table[Rider].AiFlags = CreatureFlags.Rider;
        table[Rider].Riding = Mount;
        Assert.Equal(RiddenSteal, ActionChoices.Steal(table[Rider], StealAsked));

        // The swap runs through NoSeats, whose AddToMount answers -1.
        new RiderSwap(table, new NoSeats()).Swap(Rider, NewRider);

        Assert.Equal(StealAsked, ActionChoices.Steal(table[Rider], StealAsked));
    }

    [Fact]
    public void A_held_body_steals_nothing_even_as_a_rider()
    {
        var table = new CreatureTable();
        table[Rider].AiFlags = CreatureFlags.HeldStill | CreatureFlags.Rider;

        // With HeldStill set beside Rider, the steal comes back as 0, not 50 or 182.
        Assert.Equal(0, ActionChoices.Steal(table[Rider], StealAsked));
    }

    /// <summary>A mount with no seat left for the new rider.</summary>
    private sealed class NoSeats : IRiderSwapSeams
    {
        public void RemoveFromMount(int rider, int mount) { }
        public float ModelHeight(int creature) => 100f;
        /// <summary>
        /// -1 answers that the mount has no seat for the rider.
        /// </summary>
        public int AddToMount(int rider, int mount) => -1;
        public void AdjustRider(int rider, int mount) { }
        public void EndWalk(int rider) { }
    }
}
