namespace QUAVIRA.Core.Items;

/// <summary>
/// Which message a curse wrote.
/// </summary>
public enum CurseLine
{
    /// <summary>
    /// Passed to IItemUseSeams.CurseLine together with a value.
    /// </summary>
    AbilityLost,
    LifeLostOne,
    LifeLost,
    Drained,
    Killed,
}
