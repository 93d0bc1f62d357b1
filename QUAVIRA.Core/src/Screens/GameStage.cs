/*
 * Numbers fourteen game stages from MainMenu at 0 to PawnShop at 13, most of them screens or
 * buildings.
 */
namespace QUAVIRA.Core.Screens;

public enum GameStage
{
    MainMenu = 0,
    Multiplayer = 1,
    TownHub = 2,
    Inn = 3,
    World = 4,
    TownHall = 5,
    Shipyard = 6,
    Armory = 7,
    Temple = 8,
    LoadGame = 9,
    MagicShop = 10,
    Dojo = 11,
    Tavern = 12,
    PawnShop = 13,
}
