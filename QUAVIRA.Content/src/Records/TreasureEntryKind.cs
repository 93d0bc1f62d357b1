/*
 * Treasure entry kinds; zero marks an unused entry.
 */
namespace QUAVIRA.Content.Records;

public enum TreasureEntryKind : Int16
{
    Unused          = 0,
    ItemDice        = 1,
    ItemDiceAlternate = 2,
    ItemFromLists   = 3,
    Experience      = 4,
}
