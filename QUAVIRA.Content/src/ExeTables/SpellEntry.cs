namespace QUAVIRA.Content.ExeTables;

/// <summary>The SOU30 <c>SpellData+2</c> school. The values are the raw game
/// values and are deliberately neither renumbered nor reordered; -1 is "no
/// school" used by some non-spell entries.</summary>
public enum SpellSchool : sbyte
{
    /// <summary>
    /// The enum is sbyte so that -1 fits, and a raw byte of 0xFF reads as None.
    /// </summary>
    None = -1,
    Spirit = 0,
    Sun = 1,
    Moon = 2,
    Vine = 3,
    Stone = 4,
    Fiend = 5,
}

/// <summary>How a spell resolves its target.</summary>
public enum SpellTargeting : byte
{
    /// <summary>
    /// Codes run contiguously from 0 to 9. A byte above 9 still casts but names no member.
    /// </summary>
    HostileA = 0,
    HostileB = 1,
    Heal = 2,
    Cure = 3,
    Buff = 4,
    Resurrect = 5,
    Mind = 6,
    Utility = 7,
    Artifact = 8,
    TrapOrLock = 9,
}
