namespace QUAVIRA.Core.Sound;

/// <summary>
/// The background music's shuffle: after each track a silence is counted —
/// two minutes in the world, five seconds elsewhere — and then the next track
/// is picked, in the world by the weather and the last track, elsewhere the
/// first one. The music starts with Start and stops with Stop.
/// </summary>
public sealed class MusicRules
{
    public const int Tracks = 8;

    public const int WorldSilenceMs = 120000;
    public const int ElsewhereSilenceMs = 5000;

    public static IReadOnlyList<string> TrackFiles { get; } =
    [
        "daytime1.mp3", "intense1.mp3", "suspense1.mp3", "suspense2.mp3",
        "eerie1.mp3", "caution1.mp3", "theme1.mp3", "game_new.mp3",
    ];

    private readonly Func<int, int> _trackMs;

    private MusicCue _cue;

    public MusicRules(Func<int, int> trackMs)
    {
        _trackMs = trackMs;
        Enabled = true;
    }

    /// <summary>
    /// Whether the music is used at all — when not, every call passes
    /// untouched and no cue is handed over.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>Whether the music is running.</summary>
    public bool Started { get; set; }

    public int Track { get; set; }

    /// <summary>The silence's counter; 0 starts a new silence at the next pump.</summary>
    public int SilenceMs { get; set; }

    /// <summary>The playing track's remaining time; 0 when it has ended.</summary>
    public int PlayingMs { get; set; }

    public void Start()
    {
        if (!Enabled)
        {
            return;
        }

        SilenceMs = 0;
        Started = true;
        // Start plays track 0 at once, with no silence first.
        Play(0);
    }

    public void Stop()
    {
        if (!Enabled)
        {
            return;
        }

        if (Started)
        {
            PlayingMs = 0;
            // The stop cue is given only when the music was running. It replaces any play cue not
            // yet taken.
            _cue = new(MusicCueAction.Stop, 0);
        }

        Started = false;
        SilenceMs = 0;
    }

    /// <summary>
    /// One pass of the shuffle: the playing track's time runs out, then the
    /// silence, then the next track is picked and played.
    /// </summary>
    public void Pump(int frameMs, bool inWorld, int spoke)
    {
        if (!Enabled || !Started)
        {
            return;
        }

        // Clamped at 0, so a frame longer than the remainder ends the track without going
        // negative.
        PlayingMs = PlayingMs > frameMs ? PlayingMs - frameMs : 0;
        if (PlayingMs > 0)
        {
            return;
        }

        int next;
        if (inWorld)
        {
            // A counter of 0 opens a new silence. For example, 120000 less a 16 ms frame leaves
            // 119984. The track is picked on the frame whose length reaches the remainder; the
            // counter itself never counts down to 0.
            var silence = SilenceMs == 0 ? WorldSilenceMs : SilenceMs;
            if (silence > frameMs)
            {
                SilenceMs = silence - frameMs;
                return;
            }

            next = NextInWorld(spoke, Track);
        }
        else
        {
            var silence = SilenceMs == 0 ? ElsewhereSilenceMs : SilenceMs;
            if (silence > frameMs)
            {
                // Outside the world Track is held at 0, so NextInWorld afterwards sees 0 as the
                // last track.
                Track = 0;
                SilenceMs = silence - frameMs;
                return;
            }

            next = 0;
        }

        SilenceMs = 0;
        // A track number at or past Tracks wraps to 0.
        Track = next >= Tracks ? 0 : next;
        Play(Track);
    }

    /// <summary>
    /// The track picked in the world by the weather and the last track: each
    /// weather has its own track and, when that one just played, another.
    /// </summary>
    public static int NextInWorld(int spoke, int last) => spoke switch
    {
        0 or 3 or 11 => last != 0 ? 0 : 6,
        1 or 8 => last == 4 ? 1 : 4,
        2 or 7 => last == 2 ? 1 : 2,
        4 or 9 => last == 3 ? 1 : 3,
        5 or 10 => last == 5 ? 1 : 5,
        6 or 12 => last == 7 ? 1 : 7,
        _ => last,
    };

    /// <summary>
    /// The pending cue, taken once.
    /// </summary>
    public MusicCue Take()
    {
        // Taking clears the cue, so a second Take before a new cue returns the default.
        var cue = _cue;
        _cue = default;
        return cue;
    }

    private void Play(int track)
    {
        PlayingMs = _trackMs(track);
        _cue = new(MusicCueAction.Play, track);
    }
}
