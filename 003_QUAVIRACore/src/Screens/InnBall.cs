namespace QUAVIRA.Core.Screens;

/// <summary>
/// Value 5 is unused, so Revert is 6.
/// </summary>
public enum InnBall
{
    Create = 0,
    Remove = 1,
    Review = 2,
    Pool = 3,
    Exit = 4,
    Revert = 6,
}
