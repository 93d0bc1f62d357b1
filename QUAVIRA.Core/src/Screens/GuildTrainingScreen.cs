/*
 * Shows the training offers for the steered member of one guild in pages of five, and trains on a
 * pick. Training.Offer refills the offers for that member when the screen opens and again after
 * each pick, so paging reads the current list.
 */
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Screens;

// The guild's training screen: the offers for the steered member, with paging
// and a done button.
public sealed class GuildTrainingScreen : IListScreen, IBuildingRules
{
    public const int TrainBall = 58;
    public const int Done = 1;
    private const int PerPage = 5;

    private readonly BuildingScreen _screen;
    private readonly int _guild;
    private readonly IReadOnlyList<string> _texts;

    public GuildTrainingScreen(BuildingScreen screen, int guild, IReadOnlyList<string> texts, Training training, TownBuilding building)
    {
        _screen = screen;
        _guild = guild;
        _texts = texts;
        Training = training;
        Refresh(building);
    }

    public Training Training { get; }
    public BuildingScreen Screen => _screen;
    public bool KeepsMember => true;

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building)
        => [new(1, TrainBall, _texts[0]), new(4, 37, _texts[1]), new(5, 68, _texts[2]), new(6, Done, _texts[3])];

    public bool Click(TownBuilding building, int operation) => operation == Done;
    public void Act(TownBuilding building, int operation)
    {
        if (operation == Done)
            building.CloseScreen();
    }

    /// <summary>
    /// Entries are offer indices: with 12 offers, page 1 shows 5 to 9 and page 2 shows 10 and 11.
    /// </summary>
    public IReadOnlyList<int> Shown(int page) => [.. Enumerable.Range(0, Training.Offers.Count).Skip(page * PerPage).Take(PerPage)];

    /// <summary>
    /// With 12 offers, 11 / 5 gives 2. With none, -1 / 5 truncates to 0, so there is still one
    /// page.
    /// </summary>
    public int LastPage() => (Training.Offers.Count - 1) / PerPage;

    public bool ClickItem(TownBuilding building, int entry)
    {
        // The train result goes to ItemPressed, and false is returned either way.
        building.ItemPressed(Training.Train(building.Party.Steered, entry, _guild));
        Refresh(building);
        return false;
    }

    public void Refresh(TownBuilding building) => Training.Offer(building.Party.Steered, _guild);
}
