/*
 * Holds one batch of sound requests plus a shared path buffer, and PathOf slices each request's
 * path from Paths by offset and length.
 */
using System;

namespace QUAVIRA.HostApi;

public readonly unsafe struct SoundFrame(SoundRequest* requests, int requestCount, char* paths, int pathsLength)
{
    public SoundRequest* Requests { get; } = requests;
    public int RequestCount { get; } = requestCount;
    public char* Paths { get; } = paths;
    public int PathsLength { get; } = pathsLength;

    public ReadOnlySpan<SoundRequest> RequestSpan => Requests != null ? new ReadOnlySpan<SoundRequest>(Requests, RequestCount) : default;
    /// <summary>
    /// Gives an empty span when Paths is null or the request has no path.
    /// </summary>
    public ReadOnlySpan<char> PathOf(in SoundRequest request) => Paths != null && request.PathLength != 0
        ? new ReadOnlySpan<char>(Paths + request.PathStart, request.PathLength)
        : default;
}
