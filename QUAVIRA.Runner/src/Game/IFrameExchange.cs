using QUAVIRA.HostApi;

namespace QUAVIRA.Game;

/// <summary>The game's side of the pacing runner: one frame out, the next input in.</summary>
public interface IFrameExchange
{
    /// <summary>Hands the finished frame to the host and waits for the input of the next one.</summary>
    FrameInput Exchange(in FrameOutput frame);
}
