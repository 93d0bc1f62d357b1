/*
 * Declares a list-style building screen on top of IBuildingRules, with paged entries, the last
 * page index, item clicks and a refresh.
 */
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

public interface IListScreen : IBuildingRules
{
    IReadOnlyList<int> Shown(int page);

    int LastPage();

    bool ClickItem(TownBuilding building, int entry);

    void Refresh(TownBuilding building);
}
