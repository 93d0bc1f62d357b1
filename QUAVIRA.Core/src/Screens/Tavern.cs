using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// The tavern sells drinks and chats. A drink costs ten gold and raises the fatigue of
/// the steered member.
public sealed class Tavern : IBuildingRules
{
    public const int Drink = 63;
    public const int Chat = 64;
    public const int Exit = 20;

    public const int Price = 10;

    // The talk buttons of the chat and of leaving.
    private const int ChatButton = 0;
    private const int ExitButton = 2;
    private const int NotServed = 910; // the member is not served
    private const int NoGold = 900;    // cannot pay ten gold
    private const int Served = 1000;   // plus the drinks served so far

    // The ability that decides how many drinks a member is served.
    private const int DrinkAbility = 5;

    /// The texts of the five balls, in ball order.
    private readonly IReadOnlyList<string> _ballTexts;
    private readonly GameRandom _random;

    public Tavern(IReadOnlyList<string> ballTexts, GameRandom random)
    {
        _ballTexts = ballTexts;
        _random = random;
    }

    public BuildingScreen Screen => BuildingScreen.Tavern;

    /// Drinks poured so far.
    public int DrinksServed { get; set; }

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building) => new[]
    {
        new BuildingBall(0, Drink, _ballTexts[0]),
        new BuildingBall(1, Chat, _ballTexts[1]),
        new BuildingBall(2, 37, _ballTexts[2]),
        new BuildingBall(3, 68, _ballTexts[3]),
        new BuildingBall(4, Exit, _ballTexts[4]),
    };

    public bool Click(TownBuilding building, int operation)
    {
        switch (operation)
        {
            // Only a drink goes on to Act; chat and leaving are just a talk button.
            case Drink: return true;
            case Chat:
                building.Talk.Button(building.Party.Steered, ChatButton);
                return false;
            case Exit:
                building.Talk.Button(building.Party.Steered, ExitButton);
                return false;
            default: return false;
        }
    }

    public void Act(TownBuilding building, int operation)
    {
        if (operation == Drink) DrinkAle(building, building.Party.Steered);
    }

    /// The price a member is quoted for a drink, from the drinks poured so far. Zero
    /// when the member is not to be served.
    public int DrinkPrice(PartyMember member) => DrinkPrice(member, DrinksServed);

    public bool DrinkAle(TownBuilding building, int member)
    {
        var party = building.Party;
        var served = DrinksServed;
        var paid = DrinkAle(party.Records[member], party.Records[party.Steered],
            ref served, _random, building.Inventory,
            button => building.Talk.Button(party.Steered, button));
        // The static rite counts on a local copy, so the tally is written back only after it
        // returns.
        DrinksServed = served;
        return paid;
    }

    /// Gold is taken from the member and fatigue rises in the steered one, capped at its
    /// limit, before the button reads.
    public static bool DrinkAle(PartyMember member, PartyMember steered, ref int drinksServed,
        GameRandom random, Inventory inventory, Action<int> button)
    {
        // Serving is checked before gold, so a member who is refused hears NotServed even when
        // short of gold.
        if (DrinkPrice(member, drinksServed) == 0) { button(NotServed); return false; }
        if (member.Gold < Price) { button(NoGold); return false; }
        inventory.TakeGold(member, -1, Price);
        ++drinksServed;
        // Fatigue rises by Price plus Next(Price). The cap follows because the sum can pass
        // FatigueLimit.
        steered.Fatigue = (short)(steered.Fatigue + random.Next(Price) + Price);
        if (steered.Fatigue > steered.FatigueLimit) steered.Fatigue = steered.FatigueLimit;
        // The button carries the count after this drink, so the first drink reads 1001 and the
        // third 1003.
        button(drinksServed + Served);
        return true;
    }

    public static int DrinkPrice(PartyMember member, int drinksServed)
    {
        // A member is served while the count is at most ability five plus one. Ability 3 allows
        // counts 0 through 4, which is five drinks.
        if (member.Abilities[DrinkAbility] + 1 < drinksServed) return 0;
        // This uses integer division. A limit of 30 gives 22, so fatigue 23 is refused. The test
        // reads the paying member's fatigue, while the rise goes to the steered one.
        if (member.Fatigue > 3 * member.FatigueLimit / 4) return 0;
        return Price;
    }
}
