/*
 * Numbers seven climb check outcomes from 0 to 6, with Climbs as the last.
 */
namespace QUAVIRA.Core.Physics;

public enum ClimbCheck
{
    NoDirection = 0,
    Outdoors = 1,
    HoldNotOpen = 2,
    HoldClear = 3,
    TopNotOpen = 4,
    TopBlocked = 5,
    Climbs = 6,
}
