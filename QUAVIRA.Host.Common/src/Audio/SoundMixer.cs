using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Audio;

/// <summary>
/// The game's sounds played at once, mixed into stereo for the audio device to play.
/// </summary>
public sealed class SoundMixer
{
    /// <summary>How many voices of one sound can be in the air at once.</summary>
    public const int CopiesOfASound = 8;

    /// <summary>
    /// One playing slot, free while `Sound` is null. `Order` rises with each start and picks the
    /// voice to take over.
    /// </summary>
    private sealed class Voice
    {
        public SoundClip? Sound;
        public int Key;
        public double Position;
        public bool Loop;
        public float Left, Right;
        public long Order;

        /// <summary>Adds this voice to <paramref name="stereo"/>, ending it at the sound's end unless it loops.</summary>
        public void MixInto(Span<float> stereo, SoundClip sound, double step)
        {
            short[] samples = sound.Samples;
            int length = samples.Length;
            // `stereo` is interleaved left and right; an odd trailing float is skipped.
            for (int frame = 0; frame + 1 < stereo.Length; frame += 2)
            {
                // `Position` counts mono samples. At the end, a one-shot voice frees itself and a
                // looping one wraps, keeping the fraction it overshot by.
                if (Position >= length)
                {
                    if (!Loop)
                    {
                        Sound = null;
                        return;
                    }
                    Position %= length;
                }
                int i = (int)Position;
                // The neighbour for interpolation wraps to the first sample when looping, so the
                // loop point blends; otherwise the last sample is repeated.
                int next = i + 1 < length ? i + 1 : Loop ? 0 : i;
                float t = (float)(Position - i);
                // Turns 16-bit samples into the -1..1 range.
                float sample = (samples[i] * (1 - t) + samples[next] * t) * (1f / 32768);
                stereo[frame] += sample * Left;
                stereo[frame + 1] += sample * Right;
                Position += step;
            }
        }
    }

    private readonly Voice[] _voices;
    private long _started;

    /// <summary>
    /// The number of voices is fixed here; voices are reused and never added.
    /// </summary>
    public SoundMixer(int voiceCount) =>
        _voices = Enumerable.Range(0, voiceCount).Select(_ => new Voice()).ToArray();

    /// <summary>How many sounds are playing now.</summary>
    public int Playing => _voices.Count(v => v.Sound != null);

    /// <summary>True while a sound with this key is playing.</summary>
    public bool IsPlaying(int key) => key != 0 && Array.Exists(_voices,
        v => v.Sound != null && v.Key == key);

    /// <summary>Starts a sound; one already playing with the same key is cut short first.
    /// A key lets a caller end the sound or change its level later.</summary>
    public void Start(int key, SoundClip sound, float left, float right, bool loop)
    {
        // An empty clip has no sample to interpolate, so it never takes a voice.
        if (sound.Samples.Length == 0)
            return;
        // Stopping first makes a repeated key restart the sound rather than double it, and frees
        // that voice before the count below.
        Stop(key);
        // At most eight voices play one clip, whatever their keys.
        if (_voices.Count(v => v.Sound == sound) >= CopiesOfASound)
            return;   // every voice on this sound is busy, 'the sound can't play now'
        // A free voice is taken first. Otherwise the one with the lowest `Order`, started longest
        // ago, is cut off, even if it loops.
        var voice = Array.Find(_voices, v => v.Sound == null)
            ?? _voices.MinBy(v => v.Order)!;   // else the oldest one in the air goes for it
        voice.Sound = sound;
        voice.Key = key;
        voice.Position = 0;
        voice.Loop = loop;
        voice.Left = left;
        voice.Right = right;
        voice.Order = ++_started;
    }

    /// <summary>Ends every voice with this key.</summary>
    public void Stop(int key)
    {
        // Key 0 means no key: `Stop`, `IsPlaying` and `SetLevel` never reach sounds started with
        // key 0.
        foreach (var voice in _voices)
            if (key != 0 && voice.Key == key)
                voice.Sound = null;
    }

    /// <summary>Silences every voice.</summary>
    public void StopAll()
    {
        foreach (var voice in _voices)
            voice.Sound = null;
    }

    /// <summary>Sets the level of every voice with this key where it is playing.</summary>
    public void SetLevel(int key, float left, float right)
    {
        foreach (var voice in _voices)
            if (key != 0 && voice.Key == key && voice.Sound != null)
            {
                voice.Left = left;
                voice.Right = right;
            }
    }

    /// <summary>The track playing now, or null, and how loud it plays against the effects.</summary>
    public MusicStream? Music { get; private set; }
    /// <summary>
    /// This is multiplied by the master volume in `Mix`.
    /// </summary>
    public float MusicGain { get; set; }

    /// <summary>The catalogue line being read aloud, or null.</summary>
    public StreamedSound? Stream { get; set; }

    /// <summary>Plays a track, stopping the one already going.</summary>
    public void PlayMusic(MusicStream? track)
    {
        // The previous track's decoder is closed here.
        Music?.Dispose();
        Music = track;
    }

    /// <summary>
    /// Fills <paramref name="stereo"/> with what the sounds sound like against the rate of
    /// the output device, clearing it first, each voice panned and faded its own way.
    /// </summary>
    public void Mix(Span<float> stereo, int outputRate, float master = 1)
    {
        // `Mix` overwrites the buffer rather than adding to it.
        stereo.Clear();
        foreach (var voice in _voices)
        {
            if (voice.Sound is not { } sound)
                continue;
            // A 22050 clip on a 44100 device steps 0.5.
            voice.MixInto(stereo, sound, sound.SampleRate / (double)outputRate);
        }
        // The master volume applies to the effects, the streamed line and the music alike.
        for (int i = 0; i < stereo.Length; i++)
            stereo[i] *= master;
        // The stream and the music come after the master loop and take master through their gain,
        // so each source is scaled by it exactly once.
        Stream?.MixInto(stereo, outputRate, master);
        if (Music is { } track)
        {
            track.MixInto(stereo, outputRate, MusicGain * master);
            // A finished track is disposed and dropped on the same call it ends on.
            if (track.Ended)
                PlayMusic(null);   // the track has finished
        }
        // Clamping last keeps the sum of many sources within the device's range.
        for (int i = 0; i < stereo.Length; i++)
            stereo[i] = Math.Clamp(stereo[i], -1, 1);
    }
}
