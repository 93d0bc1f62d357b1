namespace QUAVIRA.Core.Fight;

/// <summary>
/// The kind of line a spell writes.
/// </summary>
public enum SpellLineKind
{
    /// <summary>
    /// Text is 0, so an unset SpellLineKind means a plain text line.
    /// </summary>
    Text,
    Heal,
    Slay,
    Effect,
    Summoned,
}
