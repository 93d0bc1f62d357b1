namespace QUAVIRA.HostApi;

/// <summary>
/// Which channel an audition plays over.
/// </summary>
public enum SoundKind : byte
{
    /// <summary>
    /// Effect is zero, the channel a default-initialized value selects.
    /// </summary>
    Effect = 0,
    Speech = 1,
    Ambient = 2,
    Interface = 3,
    Music = 4,
    VideoAudio = 5,
}
