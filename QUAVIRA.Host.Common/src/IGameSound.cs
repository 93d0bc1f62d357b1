using QUAVIRA.HostApi;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common;

/// <summary>
/// The game's sounds and music, heard through the audio device.
/// </summary>
internal interface IGameSound : IDisposable
{
    /// <summary>
    /// Plays the frame's effects, and switches the music to the requested track.
    /// </summary>
    void Play(in SoundFrame frame, in MusicRequest music = default);

    /// <summary>Brings the volume levels to what the settings say.</summary>
    void Use(SoundSettings settings);

    /// <summary>Starts reading a catalogue line aloud.</summary>
    void Stream(Audio.StreamedSound sound);

    /// <summary>Stops the sounds and the music.</summary>
    void Silence();
}

/// <summary>
/// Nearest is the zero value, so a default `Sampling` means nearest; `UiScaling` has the same order
/// with Integer in its place.
/// </summary>
internal enum Sampling
{
    Nearest,
    Smooth,
    Sharp,
    Fsr,
}
