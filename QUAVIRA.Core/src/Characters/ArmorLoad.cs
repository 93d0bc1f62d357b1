namespace QUAVIRA.Core.Characters;

/// <summary>
/// A member's armor load, as <see cref="CharacterSheet.Encumbrance"/> grades it. The value is
/// what a load takes off the member's accuracy, and twice it off the parry.
/// </summary>
public enum ArmorLoad
{
    None,
    Tired,
    Burdened,
}
