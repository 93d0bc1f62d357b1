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
    // The runner's inn hovers name these; no ball of the inn carries them, and no table gives
    // their numbers, so they follow the last one.
    Out = 7,
    Morgue = 8,
    In = 9,
    Temple = 10,
    Party = 11,
    Adventure = 12,
}
