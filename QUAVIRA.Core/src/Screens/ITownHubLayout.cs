/*
 * Declares the town hub layout, its text elements, and pointer picks for buttons, the view and map
 * spots.
 */
namespace QUAVIRA.Core.Screens;

public interface ITownHubLayout
{
    ScreenLayout Build(TownHub hub);

    IEnumerable<ScreenElement> Texts(TownHub hub);

    TownPick Pick(ScreenPointer pointer);

    bool InView(ScreenPointer pointer);

    /// <summary>
    /// SpotAt needs the town and map frame as well as the pointer.
    /// </summary>
    TownSpot SpotAt(ScreenPointer pointer, int town, int mapFrame);
}
