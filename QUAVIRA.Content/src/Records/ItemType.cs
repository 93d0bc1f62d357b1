/*
 * Item categories 0 to 15, stored as a signed 16-bit value.
 */
namespace QUAVIRA.Content.Records;

public enum ItemType : Int16
{
    /// <summary>
    /// A cast from raw data keeps numbers outside 0–15 as unnamed values.
    /// </summary>
    Special    = 0,
    Weapon     = 1,
    Ammo       = 2,
    Armor      = 3,
    Shield     = 4,
    Jewelry    = 5,
    Scroll     = 6,
    Potion     = 7,
    Powder     = 8,
    Key        = 9,
    Book       = 10,
    Food       = 11,
    Gold       = 12,
    Storage    = 13,
    Light      = 14,
    Instrument = 15,
}
