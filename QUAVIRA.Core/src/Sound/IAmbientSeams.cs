namespace QUAVIRA.Core.Sound;

/// <summary>
/// Declares ambient sound at a point; Play returns an int, and Ended takes the sound with an int
/// voice.
/// </summary>
public interface IAmbientSeams
{
    int Play(int sound, Vec3 at);
    bool Ended(int sound, int voice);
}
