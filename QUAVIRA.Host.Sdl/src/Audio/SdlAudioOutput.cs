using System;
using System.Buffers;
using SDL;
using QUAVIRA.Host.Common.Audio;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl.Audio;

/// <summary>
/// Push output for a <see cref="SoundMixer"/>: SDL3's default playback device
/// fed by a stream that is topped up to a fixed queue depth on each
/// <see cref="Pump"/>.
/// </summary>
public sealed unsafe class SdlAudioOutput : IDisposable
{
    /// <summary>Target audio to keep queued ahead of playback, in milliseconds.</summary>
    public const int QueuedMs = 60;

    /// <summary>Interleaved output channels.</summary>
    private const int Channels = 2;

    /// <summary>Fallback sample rate when the device reports none.</summary>
    private const int FallbackRate = 48000;

    private SDL_AudioStream* _stream;
    private float[] _buffer = [];

    /// <summary>Opens the default playback device; <paramref name="problem"/> is set when none could be opened.</summary>
    public SdlAudioOutput(out string? problem)
    {
        problem = null;
        if (!SDL_InitSubSystem(SDL_InitFlags.SDL_INIT_AUDIO))
        {
            problem = "SDL audio: " + SDL_GetError();
            return;
        }
        SDL_AudioSpec device;
        int devSamples;
        // Uses the device's own rate when it reports one. A failed query or a zero rate falls back
        // to 48000.
        int deviceRate = SDL_GetAudioDeviceFormat(SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK, &device, &devSamples) && device.freq > 0
            ? device.freq : FallbackRate;
        SDL_AudioSpec spec = new()
        {
            format = SDL_AUDIO_F32,
            channels = Channels,
            freq = deviceRate,
        };
        // With a null callback the stream is push-only and fed just by Pump. The device opens
        // paused, so it is resumed below.
        _stream = SDL_OpenAudioDeviceStream(SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK, &spec, null, nint.Zero);
        if (_stream == null)
        {
            problem = "SDL audio device: " + SDL_GetError();
            // Balances the init above. Rate stays 0 and IsOpen stays false.
            SDL_QuitSubSystem(SDL_InitFlags.SDL_INIT_AUDIO);
            return;
        }
        Rate = deviceRate;
        SDL_ResumeAudioStreamDevice(_stream);
    }

    /// <summary>True once a device is open.</summary>
    public bool IsOpen => _stream != null;

    /// <summary>Output rate; 0 with no device.</summary>
    public int Rate { get; }

    /// <summary>
    /// Tops the device queue up to <see cref="QueuedMs"/> from the mixer.
    /// </summary>
    public void Pump(SoundMixer mixer, float master)
    {
        if (_stream == null)
            return;
        int queuedBytes = SDL_GetAudioStreamQueued(_stream);
        // A frame is 8 bytes (2 floats). At 48000 Hz the target is 2880 frames; with 8000 bytes
        // (1000 frames) queued, 1880 are mixed.
        int frames = Rate * QueuedMs / 1000 - queuedBytes / (Channels * sizeof(float));
        if (frames <= 0)
            return;
        // The buffer only grows; smaller pumps reuse it through the slice below.
        if (_buffer.Length < frames * Channels)
            _buffer = new float[frames * Channels];
        Span<float> target = _buffer.AsSpan(0, frames * Channels);
        mixer.Mix(target, Rate, master);
        fixed (float* p = target)
            SDL_PutAudioStreamData(_stream, (nint)p, target.Length * sizeof(float));
    }

    /// <summary>Destroys the stream and closes the device.</summary>
    public void Dispose()
    {
        if (_stream != null)
        {
            SDL_DestroyAudioStream(_stream);
            // Nulling makes a second Dispose a no-op, so QuitSubSystem runs once for the one
            // successful init.
            _stream = null;
            SDL_QuitSubSystem(SDL_InitFlags.SDL_INIT_AUDIO);
        }
    }
}
