namespace QUAVIRA.Content.Triggers;

/// <summary>Condition 3's sub-op for the non-state questions.</summary>
public enum SpecialCondition : byte
{
    /// <summary>
    /// Sub-ops start at 1, so a zero byte names no condition.
    /// </summary>
    WorldClockBetween = 1,
    AllObjectsDead    = 2,
    PartyHasItem      = 3,
}
