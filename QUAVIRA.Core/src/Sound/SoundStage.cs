/*
 * Places world sounds relative to the listener and keeps their levels current. Play and Speak
 * resolve a source position, compute pan and volume, and queue a start cue. For followed places
 * and for speech, they also remember the voice with its radii and end time. Update takes the
 * camera and the current time. It sets the listener that later Play calls use, drops expired
 * voices and queues a Level cue for each remaining one. Until the first Update, the listener is
 * the default value.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Sound;

public sealed class SoundStage
{
    private const float Near = 2_048f;
    private const float Far = 32_768f;
    private const float AmbientFar = Far * 2f;
    private const float BellNear = Near * 3.5f;
    private const float BellFar = Far * 8f;
    private const float PropNear = 1_024f;
    /// <summary>
    /// Voices allocated here count up from this value, and WorldSounds starts its ambient voices
    /// higher.
    /// </summary>
    private const int FirstVoice = 1 << 20;

    /// <summary>
    /// A tracked voice: where to re-resolve its position, its radii, and the clock time at which it
    /// is forgotten.
    /// </summary>
    private sealed record Followed(int Voice, SoundPlace Place, int Obj, Vec3 Offset,
        float Near, float Far, uint EndsMs);

    private readonly List<Followed> _followed;
    private readonly SoundCues _cues;
    private readonly Func<SoundPlace, int, Vec3?> _placeOf;
    private readonly Func<int, int> _lengthMs;
    private SoundListener _listener;
    private uint _nowMs;
    private int _nextVoice;

    public SoundStage(SoundCues cues, Func<SoundPlace, int, Vec3?> placeOf, Func<int, int> lengthMs)
    {
        _cues = cues;
        _placeOf = placeOf;
        _lengthMs = lengthMs;
        _followed = [];
        _nextVoice = FirstVoice;
    }

    public int FollowedCount => _followed.Count;

    public int Play(int sound, SoundPlace place, int obj, Vec3 offset, bool looping = false, float extra = 0f, int voice = 0)
    {
        if (sound < 0)
            return -1;
        // Props keep only their vertical offset, because WorldSounds passes the prop's radius in
        // Z.
        if (place == SoundPlace.Prop)
            offset = new Vec3(0f, offset.Y, 0f);

        // A missing object yields -1 and queues nothing.
        if (Where(place, obj, offset) is not { } source)
            return -1;

        var (near, far) = Radii(place, extra);
        var (pan, volume) = SoundPlacement.Levels(_listener, source, near, far);
        bool follows = place is SoundPlace.Creature or SoundPlace.Entity or SoundPlace.Missile
            or SoundPlace.CreatureSpeech or SoundPlace.Prop;
        // A voice passed by the caller is reused; otherwise followed sounds get a fresh one.
        // Unfollowed sounds keep whatever voice was passed, which is 0 by default.
        if (follows && voice == 0)
            voice = _nextVoice++;
        _cues.Start(voice, sound, volume, pan, looping, Heard(place));
        if (follows)
        {
            int length = _lengthMs(sound);
            // Looping voices never expire by time. A non-positive length ends at the current
            // clock, so the next Update drops the voice.
            uint ends = looping ? uint.MaxValue : _nowMs + (length > 0 ? (uint)length : 0);
            // For Entity, Where returns the offset itself, so the stored point is the fixed
            // position.
            _followed.Add(new Followed(voice, place, obj, place == SoundPlace.Entity ? source : offset, near, far, ends));
        }
        return voice;
    }

    public int Speak(string path, SoundPlace place, int obj, Vec3 offset, float extra, int voice, int lengthMs)
    {
        if (Where(place, obj, offset) is not { } source)
            return -1;
        var (near, far) = Radii(place, extra);
        var (pan, volume) = SoundPlacement.Levels(_listener, source, near, far);
        _cues.Speak(voice, path, volume, pan);
        // Speech is always tracked, whatever the place, for the length the caller supplies.
        _followed.Add(new Followed(voice, place, obj, offset, near, far,
            _nowMs + (lengthMs > 0 ? (uint)lengthMs : 0)));
        return voice;
    }

    /// <summary>
    /// Returns -1 for the listed species and 0 otherwise. Given as a CreatureSpeech extra, 0
    /// selects the default far radius, while -1 gives a pan with the volume fixed at 0.
    /// </summary>
    public static float SpeechFar(short species) => species switch
    {
        19 or 33 or 34 or 35 or 36 or 37 or 53 or 55 or 57 or 59 or 62 or 71 or 73 or 75 or 93 or 130 => -1f,
        _ => 0f,
    };

    public void Stop(int voice)
    {
        _followed.RemoveAll(f => f.Voice == voice);
        _cues.Stop(voice);
    }

    public void Update(Vec3 camera, Mat3 orientation, uint nowMs)
    {
        // The listener faces along the third row of the orientation matrix.
        _listener = new SoundListener(camera, new Vec3(orientation.M20, orientation.M21, orientation.M22));
        _nowMs = nowMs;
        // Expired voices are dropped first so that no Level cue goes out for them; the comparison
        // is inclusive.
        _followed.RemoveAll(f => f.EndsMs <= nowMs);
        foreach (var f in _followed)
        {
            // An object that cannot be found is skipped this time but stays tracked until its end
            // time.
            if (Where(f.Place, f.Obj, f.Offset) is not { } source)
                continue;
            var (pan, volume) = SoundPlacement.Levels(_listener, source, f.Near, f.Far);
            _cues.Level(f.Voice, volume, pan);
        }
    }

    /// <summary>
    /// Forgets tracked voices without queueing any stop cue.
    /// </summary>
    public void Clear() => _followed.Clear();

    private Vec3? Where(SoundPlace place, int obj, Vec3 offset)
    {
        switch (place)
        {
            // Unplaced sounds sit at the origin, and their far radius of 0 makes Levels return
            // centre pan at volume 0 anyway.
            case SoundPlace.None or SoundPlace.Speech:
                return new Vec3(0f, 0f, 0f);
            case SoundPlace.Creature or SoundPlace.Effect or SoundPlace.Missile or SoundPlace.CreatureSpeech or SoundPlace.Prop:
                if (_placeOf(place, obj) is not { } at)
                    return null;
                return new Vec3(at.X + offset.X, at.Y + offset.Y, at.Z + offset.Z);
            // Point, FlatPoint, Bell, Ambient, Entity and any other place treat the offset as an
            // absolute position.
            default:
                return offset;
        }
    }

    private static (float Near, float Far) Radii(SoundPlace place, float extra) => place switch
    {
        SoundPlace.None or SoundPlace.FlatPoint or SoundPlace.Speech => (Near, 0f),
        SoundPlace.Bell => (BellNear, BellFar),
        // Ambient sounds carry twice as far.
        SoundPlace.Ambient => (Near, AmbientFar),
        SoundPlace.Prop => (PropNear, extra),
        SoundPlace.CreatureSpeech => (Near, extra != 0f ? extra : Far),
        _ => (Near, Far),
    };

    /// <summary>
    /// Chooses the mix category that the cue is heard under.
    /// </summary>
    public static CueVolume Heard(SoundPlace place) => place switch
    {
        SoundPlace.None => CueVolume.Interface,
        SoundPlace.Bell or SoundPlace.Ambient => CueVolume.Ambient,
        SoundPlace.CreatureSpeech or SoundPlace.Speech => CueVolume.Speech,
        _ => CueVolume.Effect,
    };
}
