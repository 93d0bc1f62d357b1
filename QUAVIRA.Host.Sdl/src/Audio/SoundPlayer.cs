using SDL;
using QUAVIRA.Host.Common;
using QUAVIRA.Host.Common.Audio;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl.Audio;

/// <summary>
/// Plays the game's sound through an SDL audio output, a <see cref="SoundMixer"/> deciding each
/// voice's level and pan. It plays nothing for a clip that didn't load, and nothing at all without
/// a device, which is also the case when sound is muted.
/// </summary>
public sealed partial class SoundPlayer : IGameSound, IDisposable
{
    private readonly SoundAssets _assets;
    private readonly SdlAudioOutput? _output;
    private readonly SoundMixer _mixer = new(Voices);
    private IReadOnlyList<int> _volumes;

    public const int Voices = 64;

    public SoundPlayer(SoundAssets assets, SdlAudioOutput? output,
        QUAVIRA.Runner.Menus.SoundSettings settings)
    {
        _assets = assets;
        _output = output;
        _volumes = settings.Volumes;
    }

    /// <summary>The mixer, so it can be checked without an audio device.</summary>
    internal SoundMixer Mixer => _mixer;

    /// <summary>Use the settings the player moved the sliders to.</summary>
    public void Use(QUAVIRA.Runner.Menus.SoundSettings settings) => _volumes = settings.Volumes;

    /// <summary>Open the audio output — no device, possibly no sound: never an error.</summary>
    public static SoundPlayer Open(IGameFiles files, QUAVIRA.Runner.Menus.SoundSettings settings, bool mute)
    {
        // Either variable silences sound the same way the mute flag does, so runs on the dummy
        // video driver never open a device.
        mute |= Environment.GetEnvironmentVariable("WW_NO_SOUND") == "1"
            || Environment.GetEnvironmentVariable("SDL_VIDEODRIVER") == "dummy";
        SdlAudioOutput? output = null;
        if (!mute)
        {
            output = new SdlAudioOutput(out var reason);
            // A device that reports a reason is disposed and dropped, so the player stays silent
            // and nothing fails.
            if (reason is not null)
            {
                Console.WriteLine("no sound: " + reason);
                output.Dispose();
                output = null;
            }
        }
        return new SoundPlayer(new SoundAssets(files), output, settings);
    }

    public void Stream(StreamedSound? sound) => _mixer.Stream = sound;

    public void Silence() => _mixer.StopAll();

    public void Dispose()
    {
        // Voices and music are stopped before the output they play through is released.
        _mixer.StopAll();
        _mixer.PlayMusic(null);
        _output?.Dispose();
    }

    private void Music(in MusicRequest request)
    {
        switch (request.Action)
        {
            case MusicAction.Play:
                var bytes = _assets.MusicBytes(request.Track);
                // A track with no bytes makes the same call the Stop action makes, so the old
                // track does not keep playing.
                _mixer.PlayMusic(bytes is not null ? MusicStream.Open(bytes) : null);
                break;
            case MusicAction.Stop:
                _mixer.PlayMusic(null);
                break;
        }
    }

    private void Carry(in SoundFrame frame, in SoundRequest request)
    {
        switch (request.Action)
        {
            case SoundAction.Play:
                // A non-empty path names a clip and takes precedence over the numbered effect.
                var clip = request.PathLength > 0
                    ? _assets.Clip(frame.PathOf(in request).ToString())
                    : _assets.Effect(request.Sound);
                // A clip that failed to load starts nothing and leaves the voice as it was.
                if (clip is not null)
                {
                    var (left, right) = Gains(in request);
                    _mixer.Start(request.Voice, clip, left, right, request.Looping);
                }
                break;
            case SoundAction.Level:
                // Gains are worked out only here and at start, so a slider moved through Use
                // reaches a playing voice at its next volume change.
                var (l, r) = Gains(in request);
                _mixer.SetLevel(request.Voice, l, r);
                break;
            case SoundAction.Stop:
                _mixer.Stop(request.Voice);
                break;
            case SoundAction.StopAll:
                _mixer.StopAll();
                break;
        }
    }

    /// <summary>Left and right gains — the request's volume and pan, scaled by the slider for its kind.</summary>
    private (float Left, float Right) Gains(in SoundRequest request)
    {
        // Slider slots 2, 3 and 4 are read here, and slot 3 also covers every kind not listed.
        float level = request.Kind switch
        {
            SoundKind.Music => SoundLevels.SliderGain(_volumes[2]),
            SoundKind.Speech => SoundLevels.SliderGain(_volumes[4]),
            SoundKind.VideoAudio => 1f,     // the clip's own level
            _ => SoundLevels.SliderGain(_volumes[3]),
        };
        var (gain, pan) = SoundLevels.Gains(request.Volume, request.Pan);
        // Both channels take the same factor, so the slider changes loudness without shifting the
        // balance.
        return (gain * level, pan * level);
    }

    void IGameSound.Play(in SoundFrame frame, in MusicRequest music) => Play(in frame, in music);
}
