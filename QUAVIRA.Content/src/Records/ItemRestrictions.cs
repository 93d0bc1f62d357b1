/*
 * Thirty-two-bit restriction mask combining race, class, sex and alignment bits in one value.
 */
namespace QUAVIRA.Content.Records;

[Flags]
public enum ItemRestrictions : UInt32
{
    None = 0x0000_0000,

    /// <summary>
    /// Ten race bits, 0x1 through 0x200.
    /// </summary>
    Human   = 0x0000_0001,
    Elf     = 0x0000_0002,
    Dwarf   = 0x0000_0004,
    Gnome   = 0x0000_0008,
    Pixie   = 0x0000_0010,
    Omphaaz = 0x0000_0020,
    Whiskah = 0x0000_0040,
    Gourk   = 0x0000_0080,
    Ratling = 0x0000_0100,
    Lizzord = 0x0000_0200,

    /// <summary>
    /// Fifteen class bits, 0x400 through 0x100_0000.
    /// </summary>
    Warrior     = 0x0000_0400,
    Wizard      = 0x0000_0800,
    Priest      = 0x0000_1000,
    Rogue       = 0x0000_2000,
    Ranger      = 0x0000_4000,
    Bard        = 0x0000_8000,
    Samurai     = 0x0001_0000,
    Paladin     = 0x0002_0000,
    Barbarian   = 0x0004_0000,
    Monk        = 0x0008_0000,
    Ninja       = 0x0010_0000,
    Warlock     = 0x0020_0000,
    Assassin    = 0x0040_0000,
    Zenmaster   = 0x0080_0000,
    Valkyrie    = 0x0100_0000,

    /// <summary>
    /// Two sex bits and then three alignment bits, ending at 0x2000_0000; the top two bits are
    /// unnamed.
    /// </summary>
    Male        = 0x0200_0000,
    Female      = 0x0400_0000,
    Evil        = 0x0800_0000,
    Neutral     = 0x1000_0000,
    Good        = 0x2000_0000,
}
