/*
 * Runs a guild's menu and its specials list. GuildMenuScreen maps its seven balls to operations
 * and, on Act, opens the roles or training screen, speaks the quest line, or calls Offer to fill
 * entry 3 of the shared ShopStock with the specials the steered member may still buy here.
 * GuildSpecialsScreen shows that same list. Each special bought is recorded by MarkPurchased in
 * the member's per-guild bit mask, and Offer then rebuilds the list, so a tracked special drops
 * out after purchase.
 */
namespace QUAVIRA.Core.Screens;

using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Items;

/// <summary>
/// The guild menu: roles, training, quests and specials.
/// </summary>
public sealed class GuildMenuScreen(GuildKind kind, int town, ShopStock stock, ShopTrade trade) : IBuildingRules
{
    public const int Roles = 57, Train = 58, Quests = 59, Specials = 60, Done = 1;
    private const int QuestButton = 820, SpecialsButton = 821, NoSpecials = 822;

    public BuildingScreen Screen => kind.Menu;

    public bool KeepsMember => true;

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building) =>
    [
        new(0, Roles, kind.Texts[0]),
        new(1, Train, kind.Texts[1]),
        new(2, Quests, kind.Texts[2]),
        new(3, Specials, kind.Texts[3]),
        new(4, 37, kind.Texts[4]),
        new(5, 68, kind.Texts[5]),
        new(6, Done, kind.Texts[6]),
    ];

    /// <summary>
    /// Only Done and the range Roles through Specials (57 to 60) return true; the balls carrying 37
    /// and 68 return false and Act has no case for them.
    /// </summary>
    public bool Click(TownBuilding building, int operation) => operation is Done or (>= Roles and <= Specials);

    public void Act(TownBuilding building, int operation)
    {
        var member = building.Party.Steered;

        switch (operation)
        {
            case Quests:
                building.Talk.Blocked = 500;
                building.Talk.Button(member, QuestButton);
                break;

            case Specials:
                // Offer clears and refills stock.List[3], the list ShopTradeScreen also sells
                // from. The specials screen opens only when at least one row was written;
                // otherwise the member speaks the no-specials line.
                if (Offer(building.Steered, stock.List[3], kind.Guild, town, trade.Specials, trade.Equipment) > 0)
                {
                    building.Talk.Button(member, SpecialsButton);
                    building.OpenScreen(new GuildSpecialsScreen(kind, town, stock.List[3], trade));
                }
                else
                {
                    building.Talk.Button(member, NoSpecials);
                }

                break;

            case Roles:
                building.OpenScreen(new GuildRolesScreen(kind.Roles, kind.Guild, kind.RoleTexts, trade.Training(building), building));
                break;

            case Train:
                building.OpenScreen(new GuildTrainingScreen(kind.Training, kind.Guild, kind.TrainingTexts, trade.Training(building), building));
                break;

            case Done:
                building.CloseScreen();
                break;
        }
    }

    /// <summary>
    /// Fills the list with the guild's specials this member may still buy in this town. Returns the row count.
    /// </summary>
    public static int Offer(PartyMember member, ShopList list, int guild, int town, IReadOnlyList<GuildSpecial> specials, Equipment equipment)
    {
        var count = 0;
        list.Clear();

        foreach (var (kind, g, t, bit) in specials)
        {
            // && binds tighter than ||, so a row is skipped when it belongs to another guild, or
            // when its bit is above zero and already set in the member's mask for this guild; bit
            // 3, for example, tests mask 8. A special with bit 0 or below is never excluded by
            // this check.
            if (g != guild || bit > 0 && (member.GuildPurchases[guild] & (1 << bit)) != 0)
            {
                continue;
            }

            // Town -1 matches any town, a nonzero Restricted result drops the special for this
            // member, and once 256 rows are filled every later special is skipped.
            if (t != town && t != -1 || equipment.Restricted(member, kind) != 0 || count >= 256)
            {
                continue;
            }

            (list.Ids[count], list.Counts[count], list.Identified[count]) = (kind, 1, -1);
            count++;
        }

        return count;
    }
}

/// <summary>
/// The guild's specials list: pick a piece and it is bought.
/// </summary>
public sealed class GuildSpecialsScreen(GuildKind kind, int town, ShopList list, ShopTrade trade) : IItemScreen, IListScreen, IBuildingRules
{
    public const int BuyBall = 3, Done = 1, SpecialsBuyBall = 7;

    public BuildingScreen Screen => kind.Specials;

    public bool KeepsMember => true;

    public ShopList Items => list;

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building) =>
    [
        new(SpecialsBuyBall, BuyBall, kind.Texts[7]),
        new(4, 37, kind.Texts[8]),
        new(5, 68, kind.Texts[9]),
        new(6, Done, kind.Texts[10]),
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
        // The id is read before Buy, so the special marked is the one this row held when it was
        // clicked.
        var item = list.Ids[entry];

        if (trade.Buying.Buy(list, entry, building))
        {
            // This must run before Offer below, or the rebuilt list would still include the
            // special just bought.
            MarkPurchased(building.Steered, kind.Guild, town, item, trade.Specials);
            building.ItemPressed(true);

            if (building.Page > list.LastPage())
            {
                building.PageBack();
            }

            // After a successful buy the method reports ItemPressed(true) itself and returns
            // false, while a failed Buy returns ItemPressed(false).
            GuildMenuScreen.Offer(building.Steered, list, kind.Guild, town, trade.Specials, trade.Equipment);
            return false;
        }

        return building.ItemPressed(false);
    }

    /// <summary>Purchase persistence: the member's guild and town bit for a special just bought.</summary>
    public static void MarkPurchased(PartyMember member, int guild, int town, int item, IReadOnlyList<GuildSpecial> specials)
    {
        foreach (var (kind, g, t, bit) in specials)
        {
            // A special of kind 0 ends the scan, so entries after it are never matched, whereas
            // Offer reads the whole list.
            if (kind == 0)
            {
                return;
            }

            if (kind == item && g == guild && (t == town || t == -1))
            {
                if (bit > 0)
                {
                    member.GuildPurchases[guild] |= 1 << bit;
                }

                return;
            }
        }
    }

    public void Refresh(TownBuilding building)
    {
    }
}
