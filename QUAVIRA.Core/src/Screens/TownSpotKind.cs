/*
 * Numbers town spot kinds as none, shop or gate.
 */
namespace QUAVIRA.Core.Screens;

public enum TownSpotKind
{
    None = 0,
    Shop = 1,
    Gate = 2,
}
