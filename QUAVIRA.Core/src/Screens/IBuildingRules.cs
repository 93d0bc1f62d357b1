using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// A building's rules: its screen, its ball ring and what its balls do.
public interface IBuildingRules
{
    BuildingScreen Screen { get; }
    /// <summary>
    /// The balls are returned in ring order. Each building builds a fresh array per call.
    /// </summary>
    IReadOnlyList<BuildingBall> Balls(TownBuilding building);
    /// True when the operation goes on to Act.
    bool Click(TownBuilding building, int operation);
    /// The building's own buttons; trading and money are TownBuilding's.
    void Act(TownBuilding building, int operation);
    /// <summary>
    /// Buildings that don't override this report false.
    /// </summary>
    bool KeepsMember => false;

    /// What follows the last button of a talk; nothing unless a building says so.
    void AfterTalk(TownBuilding building) { }
}
