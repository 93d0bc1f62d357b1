namespace QUAVIRA.Core.Fight;

/// <summary>
/// The slay report.
/// </summary>
public enum SlayLine
{
    /// <summary>
    /// None is 0 and so the default, which means a zeroed SlayLine reports nothing.
    /// </summary>
    None,

    /// <summary>The target resisted the slay.</summary>
    Resisted,

    /// <summary>The slay struck.</summary>
    Struck,

    /// <summary>The target died.</summary>
    Died,
}
