/*
 * Numbers six map modes from Normal at 0; the last three are placing modes named by colour.
 */
namespace QUAVIRA.Core.Screens;

public enum MapMode
{
    Normal = 0,
    Editing = 1,
    Dragging = 2,
    PlacingRed = 3,
    PlacingBlue = 4,
    PlacingGreen = 5,
}
