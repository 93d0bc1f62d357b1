/*
 * Forwards training button presses to a town building's talk, and blocks its input by setting
 * Blocked to 500.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Runner.Screens;

internal sealed class GuildAnswers : ITrainingSeams
{
    private readonly TownBuilding building;
    public GuildAnswers(TownBuilding building) => this.building = building;

    public void Answer(int member, int button) => building.Talk.Button(member, button);

    public void BlockInput() => building.Talk.Blocked = 500;
}
