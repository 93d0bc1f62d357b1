namespace QUAVIRA.Core.Items;

/// <summary>
/// The notice an item use shows.
/// </summary>
public interface IItemNoticeSeams
{
    /// <summary>
    /// ItemNotice has only Plain and Failed.
    /// </summary>
    void Notice(ItemNotice notice);
}
