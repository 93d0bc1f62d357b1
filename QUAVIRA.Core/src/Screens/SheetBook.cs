/*
 * Numbers sheet books from None at 0 to Map at 6.
 */
namespace QUAVIRA.Core.Screens;

public enum SheetBook
{
    None = 0,
    Statistics = 1,
    Inventory = 2,
    Spells = 3,
    Skills = 4,
    Journal = 5,
    Map = 6,
}
