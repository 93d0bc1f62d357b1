namespace QUAVIRA.Core.Items;

/// <summary>
/// Which message a gift wrote.
/// </summary>
public enum GiveLine
{
    /// <summary>
    /// Passed to IItemDeedSeams.GiveLine. MemberGives is 0 and so the default.
    /// </summary>
    MemberGives,
    CreatureGives,
    Refused,
    NotWanted,
}
