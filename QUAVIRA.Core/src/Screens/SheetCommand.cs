/*
 * Numbers thirteen sheet commands from None at 0 to ListScroll at 12.
 */
namespace QUAVIRA.Core.Screens;

public enum SheetCommand
{
    None = 0,
    DragMember = 1,
    Member = 2,
    Tab = 3,
    StatusBall = 4,
    Exit = 5,
    StepMember = 6,
    PackCell = 7,
    WornSlot = 8,
    BookElement = 9,
    DivideControl = 10,
    TextPageTurn = 11,
    ListScroll = 12,
}
