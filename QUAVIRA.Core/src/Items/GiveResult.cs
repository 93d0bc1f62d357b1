namespace QUAVIRA.Core.Items;

/// <summary>
/// How a gift ended.
/// </summary>
public enum GiveResult
{
    /// <summary>
    /// Given is 0, so an unset GiveResult reads as given.
    /// </summary>
    Given,
    NotTaken,
    Equipped,
}
