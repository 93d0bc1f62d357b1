/*
 * Monster body bits; 0x04, 0x10 and 0x80 have no name.
 */
namespace QUAVIRA.Content.Records;

[Flags]
public enum MonsterBodyFlags : byte
{
    None = 0x00,
    HumanoidHair = 0x01,
    HoodHair = 0x02,
    Animal = 0x08,
    Rogue = 0x20,
    Zombie = 0x40,
}
