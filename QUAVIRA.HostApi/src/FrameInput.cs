/*
 * Immutable per-frame input value; constructor fields are required, and the init properties below
 * are optional and set by object initializer or with expression.
 */
namespace QUAVIRA.HostApi;

public readonly record struct FrameInput(
    uint FrameNumber,
    uint ElapsedMilliseconds,
    ushort PressedButtons,
    short MouseX,
    short MouseY,
    int PickedObjectId)
{
    public PointerButtons Pointer { get; init; }
    public TypedKeys Typed { get; init; }
    public short MouseMoveX { get; init; }
    public short MouseMoveY { get; init; }
    /// <summary>
    /// default(FrameInput) skips these initializers, leaving zero enum values.
    /// </summary>
    public WalkHotKey HotKey { get; init; } = WalkHotKey.None;
    public bool SafeModeOverride { get; init; }
    public WalkCommands Commands { get; init; } = WalkCommands.None;
    public short WideColumns { get; init; }
    public PickSource PickSource { get; init; } = PickSource.Classic;
}
