using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Speech;
namespace QUAVIRA.Core.Composition;

/// <summary>The walk's speech source: the voice file's own length is its playing time, the
/// playback cursor advances with the clock, and playing opens the file as the sound source.</summary>
public sealed class WalkSpeechDriver : ISpeechDriver
{
    private Func<string, bool> _exists;
    private Func<string, int> _playMs;
    private SoundCues? _cues;
    private SoundStage? _stage;
    private Func<int, (float, short)>? _speakerFacts;
    /// <summary>
    /// A speech voice id is this base plus the handle. Close stops the same id.
    /// </summary>
    private const int SpeechVoices = 0x10000000;
    private readonly Dictionary<int, LoadedSpeech> _loaded;
    private int _nextHandle;
    public WalkSpeechDriver(Func<string, bool> exists, Func<string, int> playMs, SoundCues? cues = null,
        SoundStage? stage = null, Func<int, (float Height, short FarCutoff)>? speakerFacts = null)
    {
        _exists = exists;
        _playMs = playMs;
        _cues = cues;
        _stage = stage;
        _speakerFacts = speakerFacts;
        _loaded = [];
    }

    /// <summary>When set, playing speech is refused.</summary>
    public bool SoundOff { get; set; }

    public int Open(string path)
    {
        // A missing file gives -1 and uses up no handle.
        if (!_exists(path))
            return -1;
        _loaded[_nextHandle] = new LoadedSpeech(path);
        // Handles count up from 0 and are never reused.
        return _nextHandle++;
    }

    public int Play(int handle, short kind, int speaker)
    {
        if (SoundOff)
            return -1;
        // The handle must be open. An unknown handle throws KeyNotFoundException.
        var loaded = _loaded[handle];
        // The length is read from the file on every play, and replaying restarts the cursor at 0.
        loaded.Length = _playMs(loaded.Path);
        loaded.Played = 0;
        loaded.Started = true;
        int voice = SpeechVoices + handle;
        // Positioned speech needs both a stage and speaker facts. Otherwise it goes to the cues.
        if (kind is 67 or 80 && _stage != null && _speakerFacts != null)
        {
            // A person's words come from the speaker through the stage: a height above the speaker
            // and the speaker's own far cutoff.
            var (height, cutoff) = _speakerFacts(speaker);
            _stage.Speak(loaded.Path, SoundPlace.CreatureSpeech, speaker,
                new Vec3(0, height, 0), SoundStage.SpeechFar(cutoff), voice, loaded.Length);
        }
        else
            _cues?.Speak(voice, loaded.Path); // the fallback without a stage
        // Returns 0 even when there are no cues to play through.
        return 0;
    }

    /// <summary>
    /// Length 1500 after advances of 1000 and 600 counts as stopped. A negative instance or a
    /// closed handle also counts.
    /// </summary>
    public bool Stopped(int handle, int instance)
        => instance < 0 || !_loaded.TryGetValue(handle, out var l) || !l.Started || l.Played >= l.Length;

    public void Close(int handle)
    {
        // Only started speech is stopped, through the stage when there is one.
        if (_loaded.Remove(handle, out var l) && l.Started)
        {
            if (_stage != null)
                _stage.Stop(SpeechVoices + handle);
            else
                _cues?.Stop(SpeechVoices + handle);
        }
    }

    public void Advance(int ms)
    {
        // Started speech keeps counting even past its length.
        foreach (var l in _loaded.Values)
            if (l.Started)
                l.Played += ms;
    }
}

internal sealed class LoadedSpeech
{
    public LoadedSpeech(string path) { Path = path; }

    public string Path { get; }
    public int Length;
    public int Played;
    public bool Started;
}
