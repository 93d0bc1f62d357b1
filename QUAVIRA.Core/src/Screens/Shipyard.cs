using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The shipyard's own rules: opening and closing the yard's own file, buying from its
/// stock, buying a warship for 10000 gold, and the employment board.
/// </summary>
public sealed class Shipyard(
    int yard,
    ShopStock stock,
    IReadOnlyList<(short Kind, int Count)> initial,
    IShopFiles files,
    IReadOnlyList<string> texts,
    ShopBuying buying) : IBuildingRules
{
    /// <summary>
    /// Buy from the yard's stock.
    /// </summary>
    public const int Buy = 3;

    /// <summary>
    /// Buy a ship: 10000 gold for a warship.
    /// </summary>
    public const int Warship = 12;

    public const int Employment = 59;

    public const int Exit = 20;

    /// <summary>
    /// Warship's price in the original's shipyard.
    /// </summary>
    public const int ShipPrice = 10000;

    private const int BuyButton = 0;
    private const int ShipButton = 1;
    private const int EmploymentButton = 2;
    private const int ExitButton = 3;
    private const int NoGold = 900;

    public BuildingScreen Screen => BuildingScreen.Shipyard;

    /// <summary>
    /// The yard's own stock list.
    /// </summary>
    public ShopList Stock => stock.List[yard];

    /// <summary>
    /// The yard's own record, which the game keeps apart from the town's own stocks.
    /// </summary>
    public static string FileName(int yard)
    {
        // Yard 3 gives D6YARD03.DAT. The number is padded to two digits, and 100 or more widens
        // the name.
        return $"D6YARD{yard:00}.DAT";
    }

    /// <summary>
    /// Fill a list the way the yard's stock starts: kinds and counts from the record.
    /// </summary>
    public static void Create(ShopList list, IReadOnlyList<(short Kind, int Count)> initial)
    {
        list.Clear();
        // Filling stops at the end of the record, at 256 entries, or at the first kind of 0 or
        // less.
        for (int entry = 0; entry < initial.Count && entry < 256 && initial[entry].Kind > 0; entry++)
        {
            (list.Ids[entry], list.Counts[entry]) = initial[entry];
            list.Identified[entry] = -1;
        }
    }

    public void Open()
    {
        // The starting stock is laid down before loading, so it stands when no file loads. It is
        // then saved, so the next open finds a file.
        Create(Stock, initial);
        Array.Fill(Stock.Identified, (short)-1);
        if (!files.Load(FileName(yard), Stock))
        {
            files.Save(FileName(yard), Stock);
        }
    }

    public void Close()
    {
        files.Save(FileName(yard), Stock);
    }

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building)
    {
        return
        [
            new(BuyButton, Buy, texts[0]),
            new(ShipButton, Warship, texts[1]),
            new(EmploymentButton, Employment, texts[2]),
            new(ExitButton, 37, texts[3]),
            new(4, 68, texts[4]),
            new(5, Exit, texts[5]),
        ];
    }

    public bool Click(TownBuilding building, int operation)
    {
        int member = building.Party.Steered;
        switch (operation)
        {
            case Buy:
                building.Talk.Button(member, BuyButton);
                return true;
            // Warship is refused while the party already has one.
            case Warship:
                return !building.Party.HasWarship;
            case Employment:
                return true;
            case Exit:
                // Exit plays its talk button here and is never passed to Act.
                building.Talk.Button(member, ExitButton);
                return false;
        }
        return false;
    }

    public void Act(TownBuilding building, int operation)
    {
        int member = building.Party.Steered;
        switch (operation)
        {
            case Buy:
                // The first six texts label this screen's balls; the rest go to the buy screen.
                building.OpenScreen(new YardBuyScreen(Stock, texts.Skip(6).ToList(), buying));
                break;
            case Warship:
                BuyWarship(building.Steered, building.Party, building.Inventory, n => building.Talk.Button(member, n));
                break;
            case Employment:
                building.Talk.Blocked = 500;
                building.Talk.Button(member, EmploymentButton);
                break;
        }
    }

    /// <summary>
    /// The member pays for the warship; without the gold, button 900 says so.
    /// </summary>
    public static bool BuyWarship(PartyMember member, TownParty party, Inventory inventory, Action<int> button)
    {
        // Exactly 10000 gold is enough.
        if (member.Gold < ShipPrice)
        {
            button(NoGold);
            return false;
        }
        inventory.TakeGold(member, -1, ShipPrice);
        party.HasWarship = true;
        button(ShipButton);
        return true;
    }
}
