/*
 * Sixteen-bit enchantment mask, one bit per enchantment, so several combine in one value.
 */
namespace QUAVIRA.Content.Records;

[Flags]
public enum EnchantmentMask : UInt16
{
    None         = 0x0000,
    /// <summary>
    /// The thirteen named bits run from 0x0001 to 0x1000; the top three bits are unnamed.
    /// </summary>
    Zap          = 0x0001,
    Flamestrike  = 0x0002,
    Iceball      = 0x0004,
    ProtectFire  = 0x0008,
    ProtectIce   = 0x0010,
    ProtectMagic = 0x0020,
    Hit          = 0x0040,
    Damage       = 0x0080,
    Toughness    = 0x0100,
    Armor        = 0x0200,
    Regenerate   = 0x0400,
    Special      = 0x0800,
    Recharge     = 0x1000,
}
