/*
 * Handles the temple's eight balls. Rites, blessing, uncursing and the guild each open a further
 * screen through the building. A donation charges the steered member at once, and leaving only
 * answers with a talk button. Click decides which operations go on to Act, and Act does the work.
 */
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// The temple: rites, blessing, donations, uncursing and the door to its guild.
public sealed class Temple : IBuildingRules
{
    public const int Rites = 53;
    public const int Bless = 54;
    public const int Donation = 55;
    public const int Uncurse = 73;
    public const int Guild = 56;
    public const int Exit = 20;

    // The guild's talk button, the leave button and the guild's ball.
    private const int GuildButton = 3;
    private const int ExitButton = 4;
    private const int GuildBall = 5;

    private readonly TempleKind _kind;
    private readonly int _town;
    private readonly ShopStock _stock;
    private readonly ShopTrade _trade;
    private readonly IRoster _roster;
    private readonly GameRandom _random;

    public Temple(TempleKind kind, int town, ShopStock stock, ShopTrade trade, IRoster roster, GameRandom random)
    {
        _kind = kind;
        _town = town;
        _stock = stock;
        _trade = trade;
        _roster = roster;
        _random = random;
    }

    public BuildingScreen Screen => BuildingScreen.Temple;

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building)
    {
        // GuildDoor picks the guild ball's text from three of the kind's texts, using the building
        // and its training. Every other ball takes the text with its own number.
        var guild = GuildDoor.Label(building, _trade.Training(building), _kind.Guild.Guild,
            new[] { _kind.Texts[5], _kind.Texts[8], _kind.Texts[9] });
        return new[]
        {
            new BuildingBall(0, Rites, _kind.Texts[0]),
            new BuildingBall(1, Bless, _kind.Texts[1]),
            new BuildingBall(2, Donation, _kind.Texts[2]),
            new BuildingBall(3, Uncurse, _kind.Texts[3]),
            new BuildingBall(4, 37, _kind.Texts[4]),
            new BuildingBall(GuildBall, Guild, guild),
            new BuildingBall(6, 68, _kind.Texts[6]),
            new BuildingBall(7, Exit, _kind.Texts[7]),
        };
    }

    public bool Click(TownBuilding building, int operation)
    {
        switch (operation)
        {
            // These four always go on to Act. The guild ball goes on only when GuildDoor allows
            // it, while exit and unknown operations stop here.
            case Rites:
            case Bless:
            case Donation:
            case Uncurse: return true;
            case Guild: return GuildDoor.Click(building, _trade.Training(building), _kind.Guild.Guild, GuildButton);
            case Exit:
                building.Talk.Button(building.Party.Steered, ExitButton);
                return false;
            default: return false;
        }
    }

    public void Act(TownBuilding building, int operation)
    {
        var party = building.Party;
        var member = party.Steered;
        switch (operation)
        {
            case Guild: building.OpenScreen(new GuildMenuScreen(_kind.Guild, _town, _stock, _trade)); break;
            // A new RitesScreen is built on each click, so its list matches the roster and party
            // as they are at that moment.
            case Rites: building.OpenScreen(new RitesScreen(_kind, _roster, _random, building)); break;
            case Bless:
            case Uncurse:
                // Blessing and uncursing share one list screen over this town's stock and differ
                // only in its mode.
                building.OpenScreen(new ShopListScreen(_kind.Lists, operation == Bless ? ShopMode.Bless : ShopMode.Uncurse,
                    _stock.List[_town], _stock, _trade, building));
                break;
            case Donation:
                // The price is ten times willpower times class level, plus the training price of
                // ability seven. Willpower 50 at level 3 gives 1500 plus that price. Donate
                // refuses a member who has already donated and one who cannot pay.
                var training = _trade.Training(building);
                TempleRites.Donate(building.Steered, TempleRites.DonationPrice(building.Steered, training, member),
                    building.Inventory, n => building.Talk.Button(member, n));
                break;
        }
    }
}
