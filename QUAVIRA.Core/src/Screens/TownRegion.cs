/*
 * Numbers four town regions, with Outside at 0.
 */
namespace QUAVIRA.Core.Screens;

public enum TownRegion
{
    Outside = 0,
    Middle = 1,
    Left = 2,
    Right = 3,
}
