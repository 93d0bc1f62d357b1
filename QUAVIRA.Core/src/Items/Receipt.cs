namespace QUAVIRA.Core.Items;

/// <summary>
/// How a member came by an item.
/// </summary>
public enum Receipt
{
    /// <summary>
    /// PickedUp is 0 and so the default Receipt.
    /// </summary>
    PickedUp,
    Taken,
    Stolen,
    Given,
    Returned,
}
