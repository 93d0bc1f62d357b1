namespace QUAVIRA.HostApi;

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
