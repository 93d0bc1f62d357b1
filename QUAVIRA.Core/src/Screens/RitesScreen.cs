/*
 * Lists the members who need a temple rite, keyed by roster slot, and sells those rites. The list
 * is built once, in the constructor. It first takes petrified members from the roster. It then
 * takes each party member with a nonzero price, and a party member overwrites a roster entry on
 * the same slot. Clicking a portrait charges the steered member, runs the rite through TempleRites
 * and clears that slot. The Done ball closes the screen.
 */
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Screens;

/// The rite roster: the dead and afflicted members of the roster and of the party, each
/// with the price of its rite. A portrait clicked pays for the rite and performs it.
public sealed class RitesScreen : IPortraitScreen, IBuildingRules
{
    public const int RitesBall = 53;
    public const int Done = 1;
    private const int NoRites = 902; // nothing to heal or raise here
    private const int NoGold = 900;  // cannot pay
    private const int RiteDone = 0;
    private const int Slots = 15;

    private readonly TempleKind _kind;
    private readonly IRoster _roster;
    private readonly GameRandom _random;

    /// Who a portrait names, by roster slot: -1 for a roster member, a party record plus
    /// one for a party member, zero for nobody.
    public int[] Listed { get; } = new int[Slots];
    public int[] Prices { get; } = new int[Slots];
    public int[] States { get; } = new int[Slots];

    /// The record of each listed member.
    public PartyMember[] Members { get; } = new PartyMember[Slots];

    public RitesScreen(TempleKind kind, IRoster roster, GameRandom random, TownBuilding building)
    {
        _kind = kind;
        _roster = roster;
        _random = random;
        // A roster slot is read only when its place is nonzero and its value is zero. A null
        // member or one with Petrified zero is skipped, so a roster member who is only afflicted
        // is never listed.
        for (var slot = 0; slot < Slots; ++slot)
        if (roster.Places[slot] != 0 && roster.Values[slot] == 0)
        {
            var member = roster.Read(slot);
            if (member == null || member.Petrified == 0) continue;
            Listed[slot] = -1;
            States[slot] = member.Petrified;
            Members[slot] = member;
            Prices[slot] = TempleRites.Price(member);
        }
        // A party member is left out when its price is zero.
        foreach (var record in building.Party.Order)
        {
            var member = building.Party.Records[record];
            var price = TempleRites.Price(member);
            if (price <= 0) continue;
            var slot = member.RosterSlot;
            Listed[slot] = record + 1;
            States[slot] = member.Petrified;
            Members[slot] = member;
            Prices[slot] = price;
        }
    }

    public BuildingScreen Screen => _kind.RitesScreen;
    public bool KeepsMember => false;

    public IReadOnlyList<int> Portraits
    {
        get
        {
            var slots = new List<int>();
            // Slots come in ascending order, and a slot that has had its rite drops out.
            slots.AddRange(Enumerable.Range(0, Slots).Where(s => Listed[s] != 0));
            return slots;
        }
    }

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building) => new[]
    {
        new BuildingBall(0, RitesBall, _kind.RitesTexts[0]),
        new BuildingBall(4, 37, _kind.RitesTexts[1]),
        new BuildingBall(6, 68, _kind.RitesTexts[2]),
        new BuildingBall(7, Done, _kind.RitesTexts[3]),
    };

    /// <summary>
    /// Only Done goes on to Act.
    /// </summary>
    public bool Click(TownBuilding building, int operation) => operation == Done;

    public void Act(TownBuilding building, int operation)
    {
        if (operation == Done) building.CloseScreen();
    }

    public void ClickPortrait(TownBuilding building, int entry)
    {
        var payer = building.Party.Steered;
        // The payer is the steered member. A price of 600 against 550 gold answers with the
        // cannot-pay button and changes nothing.
        if (Prices[entry] == 0) { building.Talk.Button(payer, NoRites); return; }
        if (Prices[entry] > building.Steered.Gold) { building.Talk.Button(payer, NoGold); return; }
        building.Inventory.TakeGold(building.Steered, -1, Prices[entry]);
        if (Listed[entry] < 0)
        {
            // A roster member is read afresh, healed and written back with its existing value, so
            // the rite reaches the roster.
            var member = _roster.Read(entry);
            TempleRites.Perform(member, _random, _kind.RiteLines, _kind.Abilities, text => building.Talk.Notice(text));
            _roster.Write(entry, member, _roster.Values[entry]);
        }
        else if (Listed[entry] > 0)
        {
            // A party member is healed in its record in place.
            var member = building.Party.Records[Listed[entry] - 1];
            TempleRites.Perform(member, _random, _kind.RiteLines, _kind.Abilities, text => building.Talk.Notice(text));
        }
        building.Talk.Button(payer, RiteDone);
        // After clearing, the portrait is gone, and a repeated click answers nothing-to-heal.
        Listed[entry] = 0;
        Prices[entry] = 0;
    }
}
