/*
 * Declares how a building screen layout is built from the screen, party count, balls, items and
 * answers.
 */
using QUAVIRA.Core.Text;

using QUAVIRA.Core.Items;


namespace QUAVIRA.Core.Screens;

public interface IBuildingLayout
{
    /// <summary>
    /// portraits is optional and null when omitted.
    /// </summary>
    ScreenLayout Build(
        BuildingScreen screen,
        int partyCount,
        IReadOnlyList<BuildingBall> balls,
        IReadOnlyList<int> items,
        IReadOnlyList<string> answers,
        IReadOnlyList<int>? portraits = null);
}
