namespace QUAVIRA.Core.Items;

/// <summary>
/// Which message a trap or lock wrote.
/// </summary>
public enum TrapLine
{
    /// <summary>
    /// Passed to ITrapSeams.Line. Blown is 0 and so the default.
    /// </summary>
    Blown,
    Pried,
    NotPried,
    Jammed,
    Disarmed,
    NoTrap,
    NothingQuiet,
    JammedNow,
    StillShutQuiet,
    StillShut,
    SprungFromAfar,
    /// <summary>
    /// A set-off that missed on an untrapped object: quietly, then otherwise. No text is read for
    /// either, so both write nothing.
    /// </summary>
    Unsprung,
    Unspecified,
}
