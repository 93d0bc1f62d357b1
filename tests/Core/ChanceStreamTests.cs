using QUAVIRA.Core;
using QUAVIRA.Core.Atmosphere;
using QUAVIRA.Core.World;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>The game's chance stream and the C runtime stream: their sequences, reseeding, and a
/// caller whose draw count the replays rest on.</summary>
public class ChanceStreamTests
{
    [Fact]
    public void A_draw_multiplies_the_seed_and_takes_its_high_half_modulo_the_range()
    {
        var random = new GameRandom(1u);
        // 1 × 31415821 = 31415821, whose high half 479 gives 79 out of 100.
        Assert.Equal(79, random.Next(100));
        Assert.Equal(31415821u, random.Seed);
        Assert.Equal(39, random.Next(100));
        Assert.Equal(3, random.Next(6));
        Assert.Equal(1266365077u, random.Seed);
        // A range of zero still draws and gives 0.
        Assert.Equal(0, random.Next(0));
        Assert.Equal(unchecked(1266365077u * 31415821u), random.Seed);
    }

    [Fact]
    public void A_recorded_seed_taken_back_by_the_inverse_multiplier_replays_the_draws()
    {
        var random = new GameRandom(0x2545F491u);
        int[] drawn = [random.Next(1000), random.Next(1000), random.Next(1000)];
        // The replays step a recorded seed back one draw at a time by 352788677.
        uint back = random.Seed;
        for (int i = 0; i < drawn.Length; i++)
            back = unchecked(back * 352788677u);
        Assert.Equal(0x2545F491u, back);
        random.Reseed(back);
        Assert.Equal(drawn, new[] { random.Next(1000), random.Next(1000), random.Next(1000) });
    }

    [Fact]
    public void The_weather_start_takes_the_storm_wait_from_the_first_draw_and_draws_for_every_star()
    {
        var weather = new Weather();
        var random = new GameRandom(12345u);
        var crt = new CrtRandom(1u);
        weather.Init(random, crt.Next);
        // 12345 × 31415821 has a high half of 5878 × 1024 + …; modulo 57600 plus 28800 gives 48350.
        Assert.Equal(48350, weather.StormDuration);
        // One wait and two draws for each of the 1024 stars: the next world's draws start there.
        var counted = new GameRandom(12345u);
        for (int i = 0; i < 1 + 2 * 1024; i++)
            counted.Next(1);
        Assert.Equal(counted.Seed, random.Seed);
    }

    [Fact]
    public void The_runtime_stream_gives_rand_values_and_carries_on_from_its_seed()
    {
        var crt = new CrtRandom(1u);
        Assert.Equal(new[] { 41, 18467, 6334 }, new[] { crt.Next(), crt.Next(), crt.Next() });
        // A world that follows another takes the stream on from where the last one stood.
        var after = new CrtRandom(1u);
        after.Reseed(crt.Seed);
        Assert.Equal(26500, after.Next());
    }
}
