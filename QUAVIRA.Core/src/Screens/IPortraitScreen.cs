/*
 * Declares a portrait building screen on top of IBuildingRules, with a portrait list and a click
 * handler.
 */
namespace QUAVIRA.Core.Screens;

public interface IPortraitScreen : IBuildingRules
{
    IReadOnlyList<int> Portraits { get; }

    void ClickPortrait(TownBuilding building, int entry);
}
