/*
 * Runs a guild's shop front. Open loads the town's own stock list from a per-town file, seeded
 * with FirstStock, and Close writes it back under the same name. Buy and Sell open a
 * ShopTradeScreen over that list and the shared ShopStock. The guild door opens GuildMenuScreen
 * with the same stock and trade.
 */
namespace QUAVIRA.Core.Screens;

using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Items;

public sealed class GuildShop(GuildShopKind kind, int town, ShopStock stock, IShopFiles files, ShopTrade trade)
    : IBuildingRules
{
    private const int BuyButton = 0, SellButton = 1, GuildButton = 2, ExitButton = 3;
    public const int Buy = 3, Sell = 4, Guild = 56, Exit = 20;

    public BuildingScreen Screen => kind.Screen;

    /// <summary>
    /// The town number indexes stock.List directly, while selling and specials use entry 3 of the
    /// same array.
    /// </summary>
    public ShopList Stock => stock.List[town];

    public string FileName => TownStockFile.Name(kind.FilePrefix, town);

    public void Open() => TownStockFile.Open(Stock, kind.FirstStock, files, FileName);

    public void Close() => files.Save(FileName, Stock);

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building)
    {
        var training = trade.Training(building);
        var guild = kind.Guild.Guild;
        var labels = new List<string>();
        // Up to three texts from index 5 on are handed to GuildDoor.Label, whose result labels the
        // guild ball.
        labels.AddRange(kind.Texts.Skip(5).Take(3));
        var doorLabel = GuildDoor.Label(building, training, guild, labels);

        return
        [
            new(BuyButton, Buy, kind.Texts[0]),
            new(SellButton, Sell, kind.Texts[1]),
            new(2, 37, kind.Texts[2]),
            new(3, Guild, doorLabel),
            new(4, 68, kind.Texts[3]),
            new(5, Exit, kind.Texts[4]),
        ];
    }

    public bool Click(TownBuilding building, int operation)
    {
        var member = building.Party.Steered;

        switch (operation)
        {
            case Buy:
                building.Talk.Button(member, BuyButton);
                return true;

            case Sell:
                building.Talk.Button(member, SellButton);
                return true;

            case Guild:
                return GuildDoor.Click(building, trade.Training(building), kind.Guild.Guild, GuildButton);

            // Exit only speaks its button line and falls through to return false; Act has no case
            // for it.
            case Exit:
                building.Talk.Button(member, ExitButton);
                break;
        }

        return false;
    }

    public void Act(TownBuilding building, int operation)
    {
        switch (operation)
        {
            case Buy or Sell:
                // The operation itself selects sell mode, and the screen receives both the town
                // list and the whole stock.
                building.OpenScreen(new ShopTradeScreen(kind, operation == Sell, Stock, stock, trade, building));
                break;

            case Guild:
                building.OpenScreen(new GuildMenuScreen(kind.Guild, town, stock, trade));
                break;
        }
    }
}
