/*
 * Offers the yard's stock as the item list, with a buy ball and a Done ball; item clicks go to
 * ShopBuying and its result goes to ItemPressed, while Done is the one operation Click accepts,
 * after which Act closes the screen.
 */
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The yard's own buy list, drawn from the yard's record and with no selling.
/// </summary>
public sealed class YardBuyScreen(ShopList stock, IReadOnlyList<string> texts, ShopBuying buying) : IItemScreen, IListScreen, IBuildingRules
{
    public const int BuyBall = 3;

    public const int Done = 1;

    public BuildingScreen Screen => BuildingScreen.YardBuy;

    public ShopList Items => stock;

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building)
    {
        return
        [
            new(0, BuyBall, texts[0]),
            new(3, 37, texts[1]),
            new(4, 68, texts[2]),
            new(5, Done, texts[3]),
        ];
    }

    public bool Click(TownBuilding building, int operation)
    {
        // Only Done returns true, so the buy ball and the other balls never reach Act.
        return operation == Done;
    }

    public void Act(TownBuilding building, int operation)
    {
        if (operation == Done)
        {
            building.CloseScreen();
        }
    }

    public bool ClickItem(TownBuilding building, int entry)
    {
        return building.ItemPressed(buying.Buy(stock, entry, building));
    }

    public void Refresh(TownBuilding building)
    {
    }
}
