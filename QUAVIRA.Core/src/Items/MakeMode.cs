namespace QUAVIRA.Core.Items;

/// <summary>
/// How an item is made.
/// </summary>
public enum MakeMode
{
    /// <summary>
    /// Existing has no match in ItemSource, so they do not map one to one.
    /// </summary>
    Found,
    Whole,
    Existing,
}
