using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;
using Xunit;

namespace QUAVIRA.Tests.Runner;

/// <summary>The music a walk and the menus run, on tracks a second long.</summary>
public class MusicSessionTests
{
    private static MusicSession Session(bool withMusic = true) => new(_ => 1000, withMusic) { Record = [] };

    [Fact]
    public void Music_start_asks_for_the_first_track_once()
    {
        var music = Session();
        music.Start();

        var first = music.Take();
        Assert.Equal(MusicAction.Play, first.Action);
        Assert.Equal(0, first.Track);
        // Taken once: the next frame asks for no change.
        Assert.Equal(MusicAction.None, music.Take().Action);
    }

    [Fact]
    public void Music_in_the_menus_plays_the_first_track_again_after_five_seconds_of_silence()
    {
        var music = Session();
        music.Start();
        music.Take();

        // The track's second runs out, and the silence's five seconds begin; four are left.
        Assert.Equal(MusicAction.None, music.Turn(1000).Action);
        var again = music.Turn(4000);

        Assert.Equal(MusicAction.Play, again.Action);
        Assert.Equal(0, again.Track);
        // Only the requests that ask for a change are kept.
        Assert.Equal([MusicAction.Play, MusicAction.Play], music.Record!.Select(r => r.Action));
    }

    [Fact]
    public void Music_stop_asks_the_host_to_stop_only_what_was_started()
    {
        var idle = Session();
        idle.Stop();
        Assert.Equal(MusicAction.None, idle.Take().Action);

        var playing = Session();
        playing.Start();
        playing.Stop();
        // The stop replaces the play not yet taken.
        Assert.Equal(MusicAction.Stop, playing.Take().Action);
    }

    [Fact]
    public void Music_left_off_asks_for_nothing()
    {
        var music = Session(withMusic: false);
        music.Start();
        music.Turn(60000);

        Assert.Equal(MusicAction.None, music.Take().Action);
        Assert.Empty(music.Record!);
    }
}
