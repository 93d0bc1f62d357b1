/*
 * Immutable per-frame result compared by value; Ended and the parts beyond Scene are optional and
 * stay default when unset.
 */
namespace QUAVIRA.HostApi;

public readonly record struct FrameOutput(
    uint FrameNumber,
    ulong StateHash,
    byte CursorShape,
    SceneFrame Scene)
{
    public bool Ended { get; init; }
    public ScreenFrame Screen { get; init; }
    public ScreenParty Party { get; init; }
    public SoundFrame Sounds { get; init; }
    public MusicRequest Music { get; init; }
}
