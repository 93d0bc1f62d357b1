/*
 * Flag bits for a physics state byte; all eight bits are named, so no bit is free for another
 * flag.
 */
namespace QUAVIRA.Core.Physics;

[Flags]
public enum PhysicsState : byte
{
    None = 0,
    OnGround = 1,
    Jumping = 2,
    JumpWish = 4,
    AtWall = 8,
    InLiquid = 0x10,
    AtCeiling = 0x20,
    NoSideways = 0x40,
    Steep = 0x80
}
