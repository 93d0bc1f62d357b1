namespace QUAVIRA.HostApi;

/// <summary>
/// What a sound signal asks of its voice.
/// </summary>
public enum SoundAction : byte
{
    /// <summary>
    /// Play is zero, so a default-initialized signal asks to play.
    /// </summary>
    Play = 0,
    Stop = 1,
    Level = 2,
    StopAll = 3,
}
