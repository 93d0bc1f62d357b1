/*
 * Describes one screen element: its command, argument, 16-bit edge rectangle, kind and text slice
 * in the frame's shared buffer.
 */
namespace QUAVIRA.HostApi;

public readonly struct ScreenElement(
    int command,
    int argument,
    short left,
    short top,
    short right,
    short bottom,
    ScreenElementKind kind,
    bool pressed,
    int textStart,
    int textLength)
{
    public int Command { get; } = command;
    public int Argument { get; } = argument;
    public short Left { get; } = left;
    public short Top { get; } = top;
    public short Right { get; } = right;
    public short Bottom { get; } = bottom;
    public ScreenElementKind Kind { get; } = kind;
    /// <summary>
    /// Stored as byte 0 or 1.
    /// </summary>
    public byte Pressed { get; } = pressed ? (byte)1 : (byte)0;
    public int TextStart { get; } = textStart;
    public int TextLength { get; } = textLength;

    /// <summary>
    /// Stays -1 unless an initializer sets it.
    /// </summary>
    public int Variant { get; init; } = -1;
}
