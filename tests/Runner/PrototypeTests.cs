using QUAVIRA.Game;
using QUAVIRA.Runner.Prototype;
using Xunit;

namespace QUAVIRA.Tests.Runner;

/// <summary>The prototype job: its game under the pacing runner, fed the scripted input.</summary>
public class PrototypeTests
{
    /// <summary>
    /// The host's loop: a frame of the script in, the game's frame out, each frame's hash folded
    /// into the running one, until the game ends or the frames run out.
    /// </summary>
    private static (uint Frames, bool Ended, ulong Hash) Play(uint seed, uint frames, uint quitFrom)
    {
        using var runner = new GameRunner(PrototypeGame.Main);
        ulong run = 14695981039346656037UL;
        uint frame = 0;
        bool ended = false;
        while (frame < frames && !ended)
        {
            var output = runner.Advance(InputScript.For(seed, frame, quitFrom));
            run = FrameHasher.Combine(run, FrameHasher.Hash(ref output));
            frame++;
            ended = output.Ended;
        }
        return (frame, ended, run);
    }

    [Fact]
    public void The_script_reaches_the_quit_the_game_ends_and_a_seed_plays_the_same_twice()
    {
        var first = Play(7, 600, 500);

        // Status, menu and quit in turn from frame 500 reach the quit within a few frames,
        // whatever screen the game stands on then; nothing before it ends the game.
        Assert.True(first.Ended);
        Assert.InRange(first.Frames, 501u, 510u);
        Assert.Equal(first, Play(7, 600, 500));
        // The hash follows what is shown, so another seed's run comes out otherwise.
        Assert.NotEqual(first.Hash, Play(8, 600, 500).Hash);
    }
}
