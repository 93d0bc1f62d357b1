/*
 * Prop behaviour bits, combinable in one byte.
 */
namespace QUAVIRA.Content.Records;

[Flags]
public enum PropFlags : byte
{
    /// <summary>
    /// Every one of the eight bits is named, so any byte value is a combination of names.
    /// </summary>
    None                = 0x00,
    Switch              = 0x01,
    CustomScale         = 0x02,
    Collides            = 0x04,
    FollowsTerrain      = 0x08,
    Container           = 0x10,
    SnapsToBsp          = 0x20,
    AnimatedTexture     = 0x40,
    Animated            = 0x80,
}
