/*
 * Numbers sixteen town screen commands from None at 0 to DialogLine at 15.
 */
namespace QUAVIRA.Core.Screens;

public enum TownCommand
{
    None = 0,
    Scroll = 1,
    View = 2,
    Member = 3,
    StepMember = 4,
    DragMember = 5,
    DragTarget = 6,
    DragHolder = 7,
    MemberSheet = 8,
    PoolGold = 9,
    GoToTown = 10,
    ExitGame = 11,
    GameOptions = 12,
    LoadGame = 13,
    DialogSkull = 14,
    DialogLine = 15,
}
