namespace QUAVIRA.Core.Items;

/// <summary>
/// The ready state an item change reaches through.
/// </summary>
public interface IItemChangeSeams
{
    int LocalPlayer { get; }
    int ReadyMode(int member);
    int ReadyData(int member);
    /// <summary>
    /// needsTarget is an int, not a bool.
    /// </summary>
    void SetReadyMode(int member, int mode, int slot, int needsTarget);
    int ActiveMember { get; }
    void ActionCursor(int member);
}
