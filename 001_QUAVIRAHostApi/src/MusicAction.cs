namespace QUAVIRA.HostApi;

/// <summary>
/// None must stay first (value 0), because a default MusicRequest then means no music request.
/// </summary>
public enum MusicAction : byte
{
    /// <summary>No music request this frame.</summary>
    None,
    /// <summary>New track — host should stop current and play Track in the background.</summary>
    Start,
    /// <summary>Same track, already playing — host should loop it.</summary>
    Continue,
    /// <summary>No track — host should stop any playing music.</summary>
    Stop,
}

/// <summary>
/// Per-frame music request emitted by the engine. The host must do the actual playback.
/// </summary>
public readonly struct MusicRequest
{
    public MusicRequest(MusicAction action, int track)
    {
        Action = action;
        Track = track;
    }

    public MusicAction Action { get; }
    public int Track { get; }
}
