/*
 * Flag bits for a byte of pointer button state; six of its eight bits are named.
 */
namespace QUAVIRA.Core.Screens;

[Flags]
public enum ScreenButtons : byte
{
    None = 0,
    LeftPressed = 1,
    RightPressed = 2,
    LeftHeld = 4,
    RightHeld = 8,
    WheelUp = 0x10,
    WheelDown = 0x20
}
