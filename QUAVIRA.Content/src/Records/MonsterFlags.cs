/*
 * Two byte-sized flag sets for monsters: movement traits and special traits.
 */
namespace QUAVIRA.Content.Records;

[Flags]
public enum MonsterMovementFlags : byte
{
    None = 0x00,
    Flyer = 0x01,
    Mount = 0x02,
    Translucent = 0x04,
    Swimmer = 0x08,
    Eyes = 0x10,
    Amphibian = 0x20,
    Ship = 0x40,
    Shipwreck = 0x80,
}

[Flags]
public enum MonsterSpecialFlags : byte
{
    None = 0x00,
    Raft = 0x01,
    /// <summary>
    /// BigFlyer spans two bits, so HasFlag(BigFlyer) needs both; a value of 0x02 alone does not
    /// count.
    /// </summary>
    BigFlyer = 0x02 | 0x04,
    CanHold = 0x08,
    AmbientCritter = 0x10,
    Unique = 0x40,
}
