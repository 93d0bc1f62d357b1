namespace QUAVIRA.Core.Items;

/// <summary>
/// The notice an item use shows.
/// </summary>
public enum ItemNotice
{
    /// <summary>
    /// Plain is 0 and so the default notice.
    /// </summary>
    Plain,
    Failed,
}
