namespace QUAVIRA.Core.Fight;

/// <summary>
/// Which message a special deed wrote.
/// </summary>
public enum SpecialDeedLine
{
    /// <summary>
    /// Cast is 0, so a SpecialDeedLine left at its default reads as cast.
    /// </summary>
    Cast,
    Resisted,
}
