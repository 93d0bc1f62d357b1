namespace QUAVIRA.Core.Fight;

/// <summary>
/// Messages about deeds to the combat log.
/// </summary>
public interface ICombatLog
{
    /// <summary>A fight deed's report.</summary>
    void Report(in FightReport report);

    /// <summary>A deed's report.</summary>
    void Report(in DeedReport report);

    /// <summary>A spell hitting or missing a target, for the combat log.</summary>
    void Report(in SpellReport report);

    /// <summary>A message about using an item, naming the member and the item.</summary>
    void UseReport(int mon, int item, int slot, UseLine line);

    /// <summary>A special deed's message.</summary>
    void SpecialDeedReport(int mon, int deed, SpecialDeedLine line);

    /// <summary>A smash's message.</summary>
    void SmashReport(int attacker, int slot);

    /// <summary>A member or creature casting at a target.</summary>
    void CastReport(int mon, int target, CastLine line, int spell);

    /// <summary>Show the messages and clear them.</summary>
    void ShowMessages();
}
