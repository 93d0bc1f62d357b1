/*
 * Sixteen-bit item property bits; an item's flags are any combination of these.
 */
namespace QUAVIRA.Content.Records;

[Flags]
public enum ItemFlags : UInt16
{
    None                    = 0x0000,
    Quest                   = 0x0001,
    AlwaysIdentified        = 0x0002,
    /// <summary>
    /// Bits 0x0004, 0x0008 and 0x0100 have no name, so values containing them print partly as
    /// numbers.
    /// </summary>
    Stackable               = 0x0010,
    OffHandWeapon           = 0x0020,
    TwoHanded               = 0x0040,
    MissileSpecialCollision = 0x0080,
    ShowsModel              = 0x0200,
    RandomCharges           = 0x0400,
    NotSellable             = 0x0800,
    Unstealable             = 0x1000,
    NotEnchantable          = 0x2000,
    HelmConflictCheck       = 0x4000,
    OffHandOnly             = 0x8000,
}
