namespace QUAVIRA.Core.Interface;

/// <summary>
/// The hint the roster shows.
/// </summary>
public enum RosterHint
{
    /// <summary>
    /// None is 0, so a zeroed RosterHint shows no hint.
    /// </summary>
    None,
    OverrideKey,
    Review,
    Select,
}
