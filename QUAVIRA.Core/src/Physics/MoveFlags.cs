namespace QUAVIRA.Core.Physics;

/// <summary>
/// Value 1 is unassigned; each member is one bit of a byte.
/// </summary>
[Flags]
public enum MoveFlags : byte
{
    None = 0,
    /// <summary>Set and cleared with Hover when a party takes off or lands (the hover copy the
    /// water sense keeps).</summary>
    LiftAllowed = 2,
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
    Ladder = 0x10,
    /// <summary>The camera view follows the sprite (a follower whose leader is on a ladder).</summary>
    CameraViewMatchSprite = 0x20
}
