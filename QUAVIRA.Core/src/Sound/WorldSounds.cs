/*
 * Front door for game sound: filters sound ids, owns the SoundStage and AmbientSounds, and keeps a
 * millisecond clock that Listen advances. Positioned plays go through the stage. Ambient plays
 * come back through the IAmbientSeams methods, which take voices from their own range and record
 * end times so AmbientSounds can ask whether a voice is done. StopAll resets both kinds of
 * tracking and queues a stop for everything.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Sound;

public sealed class WorldSounds : IAmbientSeams
{
    public const uint AmbientSeed = 625341585;
    /// <summary>
    /// Ambient voices count up from here, apart from the stage's own range that starts at 1
    /// &lt;&lt; 20.
    /// </summary>
    public const int AmbientVoices = 1 << 24;
    /// <summary>
    /// Ambient randomness comes from a separate generator with a fixed seed, which is handed to
    /// AmbientSounds.
    /// </summary>
    public GameRandom Forked { get; } = new(AmbientSeed);

    private const int MostSounds = 1024;
    private const int Knell = 15;
    private const uint TollGapMs = 1_500;

    private readonly SoundCues _cues;
    private readonly Func<int, int> _lengthMs;
    private readonly Dictionary<int, uint> _endsMs = [];
    private uint _nowMs;
    private int _nextVoice = AmbientVoices;

    public WorldSounds(SoundCues cues, Func<SoundPlace, int, Vec3?> placeOf, Func<int, int> lengthMs)
    {
        _cues = cues;
        _lengthMs = lengthMs;
        Stage = new SoundStage(cues, placeOf, lengthMs);
        Ambient = new AmbientSounds(Forked, this);
    }

    public SoundStage Stage { get; }

    public AmbientSounds Ambient { get; }

    public void Play(int sound)
    {
        // The unsigned cast rejects negative ids and ids of 1024 or more in a single test.
        if ((uint)sound < MostSounds)
            _cues.Play(sound);
    }

    public void Play(int sound, SoundPlace place, int obj, Vec3 offset)
    {
        if ((uint)sound >= MostSounds)
            return;
        // A prop's third offset value is its trigger radius.
        Stage.Play(sound, place, obj, offset, extra: place == SoundPlace.Prop ? offset.Z : 0f);
    }

    public void Creature(int sound, int creature) => Play(sound, SoundPlace.Creature, creature, default);

    public void Point(int sound, Vec3 at) => Play(sound, SoundPlace.Point, -1, at);

    public void Listen(Vec3 camera, Mat3 orientation, int frameMs)
    {
        // Negative frame times are ignored, so the clock only moves forward, wrapping as a uint.
        _nowMs += (uint)(frameMs > 0 ? frameMs : 0);
        Stage.Update(camera, orientation, _nowMs);
    }

    public void Ambients(in AmbientFrame frame, bool underwater, bool on = true)
        => Ambient.Step(in frame, on, underwater);

    /// <summary>
    /// The clock plus one more than the toll gap, read as an int.
    /// </summary>
    public int BellClock => (int)_nowMs + (int)TollGapMs + 1;

    // The strokes the bell still owes and when the last of them went out.
    // One stroke per call, the same gap between two.
    public int Toll(int strokes, ref int lastToll, int now)
    {
        // Example: lastToll 1000 and now 2500 is a gap of 1500, so nothing plays; at 2501 a stroke
        // plays. A now earlier than lastToll casts to a huge gap and also tolls.
        if ((uint)(now - lastToll) <= TollGapMs)
            return strokes;
        lastToll = now;
        Play(Knell, SoundPlace.Bell, -1, BellTower);
        return strokes - 1;
    }

    public void StopAll()
    {
        Stage.Clear();
        _endsMs.Clear();
        _cues.StopAll();
    }

    int IAmbientSeams.Play(int sound, Vec3 at)
    {
        if ((uint)sound >= MostSounds)
            return -1;
        // The voice is chosen here and passed in because the stage does not track Ambient sounds.
        int voice = _nextVoice++;
        Stage.Play(sound, SoundPlace.Ambient, -1, at, voice: voice);
        int length = _lengthMs(sound);
        _endsMs[voice] = _nowMs + (uint)(length > 0 ? length : 0);
        return voice;
    }

    bool IAmbientSeams.Ended(int sound, int voice)
    {
        // Unknown voices count as ended, and an ended voice's entry is removed.
        if (_endsMs.TryGetValue(voice, out uint ends) && ends > _nowMs)
            return false;
        _endsMs.Remove(voice);
        return true;
    }

    public static readonly Vec3 BellTower = new(210944f, 32f, 83968f);
}
