/*
 * Runs a shop's buy or sell list, fixed at construction by the sell flag. Buying calls ShopBuying
 * on the town list. Selling goes through ShopSelling against entry 3 of the shared stock, which
 * Refresh refills from the steered member via PackToList.
 */
namespace QUAVIRA.Core.Screens;

using System.Collections.Generic;
using QUAVIRA.Core.Items;

/// <summary>
/// The shop's trading screen: Buy draws the town's own list, Sell draws the shared pool.
/// </summary>
public sealed class ShopTradeScreen : IItemScreen, IListScreen, IBuildingRules
{
    public const int BuyBall = 3, SellBall = 4, Done = 1;

    private readonly GuildShopKind _kind;
    private readonly bool _sell;
    private readonly ShopList _town;
    private readonly ShopStock _stock;
    private readonly ShopTrade _trade;

    public ShopTradeScreen(GuildShopKind kind, bool sell, ShopList town, ShopStock stock, ShopTrade trade, TownBuilding building)
    {
        _kind = kind;
        _sell = sell;
        _town = town;
        _stock = stock;
        _trade = trade;
        // Refresh runs in the constructor so a sell list is filled before it is first drawn.
        Refresh(building);
    }

    public BuildingScreen Screen => _kind.TradeScreen;

    /// <summary>
    /// GuildMenuScreen.Offer also fills entry 3 with specials, so sell mode repacks it on
    /// construction rather than trusting its contents.
    /// </summary>
    public ShopList Items => _sell ? _stock.List[3] : _town;

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building) =>
    [
        _sell ? new(1, SellBall, _kind.Texts[9]) : new(0, BuyBall, _kind.Texts[8]),
        new(2, 37, _kind.Texts[10]),
        new(4, 68, _kind.Texts[11]),
        new(5, Done, _kind.Texts[12]),
    ];

    public bool Click(TownBuilding building, int operation) => operation == Done;

    public void Act(TownBuilding building, int operation)
    {
        if (operation == Done)
        {
            building.CloseScreen();
        }
    }

    public bool ClickItem(TownBuilding building, int entry)
    {
        if (!_sell)
        {
            return building.ItemPressed(_trade.Buying.Buy(_town, entry, building));
        }

        var member = building.Party.Steered;
        // The callback lets the sale speak through the talk for the member, using the two values
        // ShopSelling passes.
        var paid = ShopSelling.Sell(Items, _stock.Slots, entry, _town, building.Steered, _trade.Prices, _trade.Kinds, building.Inventory, (n, g) => building.Talk.ItemButton(member, n, g));
        // A sale changes what the member holds, so the sell list is rebuilt before the press is
        // reported.
        Refresh(building);
        return building.ItemPressed(paid);
    }

    public void Refresh(TownBuilding building)
    {
        if (_sell)
        {
            ShopSelling.PackToList(building.Steered, Items, _stock.Slots, _trade.Kinds);
        }
    }
}
