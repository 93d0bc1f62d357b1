using QUAVIRA.Core.Sound;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner;

/// <summary>Turns one frame's cue list into the shape the frame output takes: the requests packed flat for <see cref="SoundFrame"/>, their file names (only a played cue carries one) in one buffer rather than a string each. Both buffers live as long as this object: a <see cref="SoundFrame"/> is valid only until the next one.</summary>
public sealed class SoundFrameBuffer
{
    // The most requests one frame holds; any beyond are cut.
    private const int MostRequests = 256;

    // The most path text one frame holds. A name that would not fit is cut whole.
    private const int MostPathText = MostRequests * 64;

    private readonly SoundRequest[] _requests = GC.AllocateArray<SoundRequest>(MostRequests, pinned: true);
    private readonly char[] _paths = GC.AllocateArray<char>(MostPathText, pinned: true);

    public unsafe SoundFrame Frame(IReadOnlyList<SoundCue> cues)
    {
        var requests = 0;
        var pathLength = 0;
        foreach (var cue in cues)
        {
            if (requests == _requests.Length) break;
            var path = cue.Action == CueAction.Play ? cue.SpeechFile ?? "" : "";
            // A name that does not fit in the space left gets length 0. The request is still kept,
            // and later, shorter names can still fit.
            var slice = path.Length <= _paths.Length - pathLength ? path.Length : 0;
            path.AsSpan(0, slice).CopyTo(_paths.AsSpan(pathLength));
            // The cue's action and channel share their values with the host's.
            _requests[requests++] = new SoundRequest(
                (SoundAction)cue.Action, cue.Voice, cue.Sound, (SoundKind)cue.Heard, cue.Volume, cue.Pan, cue.Looping, pathLength, slice);
            pathLength += slice;
        }
        // No requests gives the default frame.
        if (requests == 0) return default;
        unsafe
        {
            // The pointers outlive the fixed block only because both arrays are pinned, and the
            // next call overwrites them.
            fixed (SoundRequest* requestsPtr = _requests)
            fixed (char* pathsPtr = _paths)
                return new SoundFrame(requestsPtr, requests, pathsPtr, pathLength);
        }
    }
}
