/*
 * Numbers eleven options screen commands from None at 0 to PreviousKeys at 10.
 */
namespace QUAVIRA.Core.Screens;

public enum OptionsCommand
{
    None = 0,
    Tab = 1,
    Exit = 2,
    Defaults = 3,
    Reset = 4,
    Slider = 5,
    DropArrow = 6,
    DropItem = 7,
    KeyBox = 8,
    NextKeys = 9,
    PreviousKeys = 10,
}
