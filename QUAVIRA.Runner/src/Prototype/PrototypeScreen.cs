namespace QUAVIRA.Runner.Prototype;

/// <summary>
/// The prototype's screen on show; its number goes out as the frame's cursor shape.
/// </summary>
public enum PrototypeScreen : byte
{
    Play = 0,
    Status = 1,
    Requester = 2,
}
