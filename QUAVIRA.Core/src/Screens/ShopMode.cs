/*
 * Numbers seven shop modes from Buy at 0 to Uncurse at 6.
 */
namespace QUAVIRA.Core.Screens;

public enum ShopMode
{
    Buy = 0,
    Sell = 1,
    Repair = 2,
    Identify = 3,
    Enchant = 4,
    Bless = 5,
    Uncurse = 6,
}
