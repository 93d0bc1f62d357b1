/*
 * Numbers eight party order deeds from 0 to 7 with no gaps.
 */
namespace QUAVIRA.Core.PartyMovement;

public enum OrderDeed
{
    TakeItem = 0,
    Inspect = 1,
    HitSwitch = 2,
    Mount = 3,
    Latch = 4,
    GiveItem = 5,
    Smash = 6,
    Fountain = 7,
}
