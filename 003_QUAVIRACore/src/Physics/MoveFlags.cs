namespace QUAVIRA.Core.Physics;

/// <summary>
/// Values 1 and 2 are unassigned; each member is one bit of a byte.
/// </summary>
[Flags]
public enum MoveFlags : byte
{
    None = 0,
    Impulse = 4,
    HeadUnder = 8,
    InWater = 0x10,
    Hover = 0x20,
    Levitate = 0x40,
    Straight = 0x80
}

[Flags]
public enum MoveFlags2 : byte
{
    None = 0,
    Submerged = 1,
    Moved = 2,
    Sinking = 4,
    Landed = 8,
    Ladder = 0x10
}
