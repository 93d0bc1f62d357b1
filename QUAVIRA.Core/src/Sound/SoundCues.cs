/*
 * Collects sound commands in one list for a consumer to drain. Each public method appends exactly
 * one cue or nothing, so the list keeps call order. Take hands back everything queued and empties
 * the list. Pending exposes the live list without removing anything, so it shows later adds and
 * clears.
 */
namespace QUAVIRA.Core.Sound;

public sealed class SoundCues
{
    /// <summary>
    /// Full (0) and Silent (-10000) bound the volume range SoundPlacement produces: 0 at the near
    /// radius and -10000 at the far one.
    /// </summary>
    public const int Full = 0;
    public const int Silent = -10000;

    private readonly List<SoundCue> _cues = [];

    public IReadOnlyList<SoundCue> Pending => _cues;

    public void Play(int sound) => Play(sound, Full, 0, CueVolume.Effect);

    public void Play(int sound, int volume, int pan, CueVolume heard = CueVolume.Effect)
    {
        // Negative sound ids are dropped without queueing anything, and one-shot plays always use
        // voice 0.
        if (sound < 0) return;
        _cues.Add(new SoundCue(CueAction.Play, 0, sound, null, volume, pan, false, heard));
    }

    public void Start(int voice, int sound, int volume, int pan, bool looping, CueVolume heard = CueVolume.Effect)
    {
        if (sound < 0) return;
        _cues.Add(new SoundCue(CueAction.Play, voice, sound, null, volume, pan, looping, heard));
    }

    public void Speak(int voice, string path)
        => _cues.Add(new SoundCue(CueAction.Play, voice, -1, path, Full, 0, false, CueVolume.Speech));

    public void Speak(int voice, string path, int volume, int pan)
        => _cues.Add(new SoundCue(CueAction.Play, voice, -1, path, volume, pan, false, CueVolume.Speech));

    public void Level(int voice, int volume, int pan)
        => _cues.Add(new SoundCue(CueAction.Level, voice, -1, null, volume, pan, false, CueVolume.Effect));

    public void Stop(int voice)
        => _cues.Add(new SoundCue(CueAction.Stop, voice, -1, null, Silent, 0, false, CueVolume.Effect));

    public void StopAll()
        => _cues.Add(new SoundCue(CueAction.StopAll, 0, -1, null, Silent, 0, false, CueVolume.Effect));

    public void Add(SoundCue cue) => _cues.Add(cue);

    public SoundCue[] Take()
    {
        // The list is copied before it is cleared, so the returned array stays valid after the
        // list is reused.
        var cues = _cues.ToArray();
        _cues.Clear();
        return cues;
    }
}
