namespace QUAVIRA.Core.Fight;

/// <summary>
/// A member's special deed (SPECIAL_DEED's argument, 0 to 2 as the deed lines count them), each
/// cast as its fixed ability spell: 1004, 1006 and 1028.
/// </summary>
public enum SpecialDeed
{
    Heal,
    Wish,
    Regenerate,
}
