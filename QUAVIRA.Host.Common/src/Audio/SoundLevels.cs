namespace QUAVIRA.Host.Common.Audio;

/// <summary>
/// Sound volume levels kept as a hundredth of a decibel.
/// </summary>
public static class SoundLevels
{
    /// <summary>Nothing at all; levels at or below it are silent.</summary>
    public const int Silent = -10000;

    /// <summary>The music's volume scale, 0..127.</summary>
    public const int MusicScale = 127;

    /// <summary>One music volume step in Miles' own units.</summary>
    private const int MilesStep = 16;

    /// <summary>The volume from which Miles plays at full, what it boosts to, and its range.</summary>
    private const int MilesFull = 2032, MilesMost = 2047, MilesRange = 2048;

    /// <summary>A level in hundredths of a decibel as the volume scalar a mixer takes.</summary>
    public static float Gain(int hundredthsOfDecibel)
    {
        // Silent and below give 0, and 0 or above gives 1, so a level never amplifies.
        if (hundredthsOfDecibel <= Silent)
            return 0;
        // Amplitude is 10^(dB/20) with dB = hundredths / 100, which is 10^(h/2000); -600 gives
        // about 0.50.
        return hundredthsOfDecibel >= 0
            ? 1
            : MathF.Pow(10, hundredthsOfDecibel / 2000f);
    }

    /// <summary>
    /// The two channels' gains for a voice at the given volume level and pan, each channel
    /// lowered by the pan leaning away from it.
    /// </summary>
    public static (float Left, float Right) Gains(int volume, int pan)
    {
        // A positive pan lowers only the left channel and a negative pan only the right; volume 0
        // at pan 300 gives about (0.71, 1).
        return (Gain(volume + Math.Min(0, -pan)), Gain(volume + Math.Min(0, pan)));
    }

    /// <summary>
    /// A position on the effects slider (0..100) as the volume scalar handed to the mixer.
    /// </summary>
    public static float SliderGain(int slider) => slider <= 0 ? 0 : Gain(slider * 20 - 2000);

    /// <summary>The music volume a position on the music slider (0..100) sets on Miles, 0 to 127.</summary>
    public static int MusicVolume(int slider) =>
        Math.Clamp((int)(slider * (double)0.01f * MusicScale), 0, MusicScale);

    /// <summary>The amplitude scalar Miles applies to a voice at <see cref="MusicVolume"/>.</summary>
    public static float MusicGain(int slider)
    {
        // 0.01f widened to double is just under 0.01, so slider 100 gives 126, which is 2016/2048,
        // about 0.98. Slider 50 gives 63, which is 1008/2048, about 0.49.
        int volume = MusicVolume(slider) * MilesStep;
        // From `MilesFull` up, the gain is 2047/2048, just under 1.
        return ((volume >= MilesFull ? MilesMost : volume) / (float)MilesRange);
    }
}
