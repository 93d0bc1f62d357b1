using QUAVIRA.HostApi;

namespace QUAVIRA.Runner;

/// <summary>Something that hands the host a frame for each input it is given.</summary>
public interface IFrameSource
{
    /// <summary>The frame that answers the input.</summary>
    FrameOutput Advance(FrameInput input);
}
