namespace QUAVIRA.Core.Fight;

/// <summary>
/// Which message the use of an item wrote.
/// </summary>
public enum UseLine
{
    /// <summary>
    /// Passed to ICombatLog.UseReport. Used is 0 and so the default.
    /// </summary>
    Used,
    Failed,
    Plain,
    Other,
    Pick,
}
