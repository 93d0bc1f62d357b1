using QUAVIRA.Host.Common.Audio;
using QUAVIRA.HostApi;

namespace QUAVIRA.Host.Sdl.Audio;

public sealed partial class SoundPlayer
{
    /// <summary>
    /// One frame's sound: its requests carried out in order, the music switched as asked, and the
    /// device topped up from the mixer. Called every frame, with an empty frame when nothing sounds,
    /// so the device never runs dry.
    /// </summary>
    public void Play(in SoundFrame frame, in MusicRequest music = default)
    {
        foreach (ref readonly var request in frame.RequestSpan)
            Carry(in frame, in request);
        Music(in music);
        // The music plays at its slider (slot 1), and the master slider (slot 0) scales everything.
        _mixer.MusicGain = SoundLevels.MusicGain(_volumes[1]);
        _output?.Pump(_mixer, SoundLevels.SliderGain(_volumes[0]));
    }
}
