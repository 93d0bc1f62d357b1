using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Screens;

// The guild's role screen: the roles the steered member may take, with paging
// and a done button.
public sealed class GuildRolesScreen : IListScreen, IBuildingRules
{
    public const int RoleBall = 57;
    public const int Done = 1;
    private const int PerPage = 5;

    private readonly BuildingScreen _screen;
    private readonly int _guild;
    private readonly IReadOnlyList<string> _texts;
    private bool _weighAgain;

    public GuildRolesScreen(BuildingScreen screen, int guild, IReadOnlyList<string> texts, Training training, TownBuilding building)
    {
        _screen = screen;
        _guild = guild;
        _texts = texts;
        Training = training;
        // Offers are built at once, so the first layout matches the steered member.
        Refresh(building);
    }

    public Training Training { get; }
    public BuildingScreen Screen => _screen;
    public bool KeepsMember => true;

    /// <summary>
    /// Each ball's second value is its operation. Of these, only Done is handled by this screen.
    /// </summary>
    public IReadOnlyList<BuildingBall> Balls(TownBuilding building)
        => [new(0, RoleBall, _texts[0]), new(4, 37, _texts[1]), new(5, 68, _texts[2]), new(6, Done, _texts[3])];

    public bool Click(TownBuilding building, int operation) => operation == Done;
    public void Act(TownBuilding building, int operation)
    {
        if (operation == Done)
            building.CloseScreen();
    }

    // A role is offered when training gave it a value above zero.
    public IEnumerable<int> Offered() => Enumerable.Range(0, Training.Roles.Length).Where(r => Training.Roles[r] > 0);

    /// <summary>
    /// Entries are role numbers, not positions. For example, page 1 shows the sixth to tenth
    /// offered roles.
    /// </summary>
    public IReadOnlyList<int> Shown(int page) => [.. Offered().Skip(page * PerPage).Take(PerPage)];

    /// <summary>
    /// Division truncates toward zero, so no offers or five offers both give page 0, and six give
    /// page 1.
    /// </summary>
    public int LastPage() => (Offered().Count() - 1) / PerPage;

    // Picking a role changes the steered member's role; after a change the
    // offers are weighed again once the talk is over.
    public bool ClickItem(TownBuilding building, int entry)
    {
        bool changed = Training.NewRole(building.Party.Steered, entry);
        // The flag stays set across several changes until AfterTalk clears it.
        _weighAgain |= changed;
        building.ItemPressed(changed);
        // Offers are rebuilt at once, and again after the talk if the role changed.
        Refresh(building);
        // Always false.
        return false;
    }

    public void AfterTalk(TownBuilding building)
    {
        if (_weighAgain)
        {
            _weighAgain = false;
            Refresh(building);
        }
    }

    public void Refresh(TownBuilding building) => Training.OfferRoles(building.Party.Steered, _guild);
}
