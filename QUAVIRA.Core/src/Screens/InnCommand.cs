namespace QUAVIRA.Core.Screens;

/// <summary>
/// None is 0, so an unset command is None.
/// </summary>
public enum InnCommand
{
    None = 0,
    DragMember = 1,
    Member = 2,
    Ball = 3,
    Roster = 4,
    StepMember = 5,
    // The runner's inn hovers name it; the inn's layout lays no element with it.
    Back = 6,
}
