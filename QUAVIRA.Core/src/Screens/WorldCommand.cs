/*
 * Numbers fifteen world screen commands from None at 0 to DragHolder at 14.
 */
namespace QUAVIRA.Core.Screens;

public enum WorldCommand
{
    None = 0,
    MoveArrow = 1,
    Mode = 2,
    StepMember = 3,
    Scroll = 4,
    Repeat = 5,
    Option = 6,
    DragMember = 7,
    Member = 8,
    Answer = 9,
    DialogSkull = 10,
    Keyword = 11,
    TrapButton = 12,
    DragTarget = 13,
    DragHolder = 14,
}
