using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// Declares what an item box needs from its host: dropping an item for a member, message text by
/// number, the page font, and full-pack and refusal notices.
/// </summary>
public interface IItemBoxSeams
{
    void Drop(int member, InventoryItem item);

    string Message(int text);

    FontMetrics PageFont { get; }

    void PackFull();

    void Refuse();
}
