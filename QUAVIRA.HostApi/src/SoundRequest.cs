/*
 * One sound command: action, voice, sound number, kind, volume, pan and looping flag, with an
 * optional path given as offset and length into the frame's shared path buffer.
 */
namespace QUAVIRA.HostApi;

public readonly struct SoundRequest(
    SoundAction action,
    int voice,
    int sound,
    SoundKind kind,
    int volume,
    int pan,
    bool looping,
    int pathStart,
    int pathLength)
{
    public SoundAction Action { get; } = action;
    public int Voice { get; } = voice;
    public int Sound { get; } = sound;
    public SoundKind Kind { get; } = kind;
    public int Volume { get; } = volume;
    public int Pan { get; } = pan;
    public bool Looping { get; } = looping;
    public int PathStart { get; } = pathStart;
    public int PathLength { get; } = pathLength;
}
