namespace QUAVIRA.Core.Screens;

/// <summary>
/// Holds picture counts for creation: ten races, two sexes and four roles.
/// </summary>
public static class Pictures
{
    public const int Races = 10;
    public const int Sexes = 2;
    public const int Roles = 4;
}
