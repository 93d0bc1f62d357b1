using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// What the building's screens reach that only the shell holds: the review of a
/// member and the naming of an item.
public interface ITownBuildingSeams
{
    void Review(int member, Action closed);
    /// <summary>
    /// Naming does nothing by default and calls closed at once, so the caller carries on.
    /// </summary>
    void NameItem(InventoryItem item, string title, Action closed) => closed();
}
