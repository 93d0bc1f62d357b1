namespace QUAVIRA.Content.ExeTables;

/// <summary>One row of the spell table.</summary>
public sealed record SpellRecord(
    string InitialName,
    short Id,
    SpellSchool School,
    byte Level,
    byte Slot,
    short CastTimeMs,
    short ManaCost,
    byte NeedsTarget,
    byte Flags,
    SpellTargeting Targeting,
    byte CastAnimation)
{
    /// <summary>The <see cref="Flags"/> bit that asks for line of sight.</summary>
    public const byte NeedsLineOfSight = 1;

    /// <summary>Whether the line-of-sight bit is set in <see cref="Flags"/>.</summary>
    public bool RequiresLineOfSight => (Flags & NeedsLineOfSight) != 0;
}
