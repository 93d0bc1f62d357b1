namespace QUAVIRA.Core.Screens;

/// <summary>
/// Values 5 to 8 and 10 to 13 share names and numbers with GameStage, and 9 and 14 are unused.
/// There is no zero member, so default(BuildingScreen) names no screen.
/// </summary>
public enum BuildingScreen
{
    TownHall = 5,
    Shipyard = 6,
    Tavern = 12,
    Bank = 15,
    YardBuy = 16,
    Deposit = 17,
    Withdraw = 18,
    Dojo = 11,
    PawnShop = 13,
    PawnTrade = 19,
    PawnGuild = 20,
    PawnSpecials = 21,
    DojoTrade = 22,
    DojoGuild = 23,
    DojoSpecials = 24,
    PawnRoles = 25,
    PawnTraining = 26,
    DojoRoles = 27,
    DojoTraining = 28,
    Armory = 7,
    Temple = 8,
    MagicShop = 10,
    ArmoryList = 29,
    ArmoryGuild = 30,
    ArmorySpecials = 31,
    ArmoryRoles = 32,
    ArmoryTraining = 33,
    MageList = 34,
    MageEnchant = 35,
    MageGuild = 36,
    MageSpecials = 37,
    MageRoles = 38,
    MageTraining = 39,
    TempleList = 40,
    TempleBless = 41,
    TempleRites = 42,
    TempleGuild = 43,
    TempleSpecials = 44,
    TempleRoles = 45,
    TempleTraining = 46,
}
