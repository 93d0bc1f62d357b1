using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// The screens that show items and let the steered member shop or handle them. Their
/// pages come from Items.
public interface IItemScreen : IListScreen, IBuildingRules
{
    ShopList Items { get; }
    /// <summary>
    /// Paging goes to Items, so an item screen only supplies its list.
    /// </summary>
    IReadOnlyList<int> IListScreen.Shown(int page) => Items.Shown(page);
    int IListScreen.LastPage() => Items.LastPage();
}
