namespace QUAVIRA.HostApi;

/// <summary>
/// Values run 0x00 through 0x12 without gaps, nineteen glows in all, each with a picture
/// (<see cref="SceneSprite.GlowOf"/>). The particle glows from 0x13 on are named by the models'
/// and the bursts' tables; they have no picture of their own.
/// </summary>
public enum SceneGlow
{
    Fire = 0x00,
    MagicMissile = 0x01,
    Dragon = 0x02,
    LightBeam1 = 0x03,
    LightBeam2 = 0x04,
    LightBeam3 = 0x05,
    LightBeam4 = 0x06,
    Fist = 0x07,
    Skull = 0x08,
    Disc = 0x09,
    Spark = 0x0A,
    Eye = 0x0B,
    Nuke = 0x0C,
    Zap = 0x0D,
    Lightning = 0x0E,
    LightRay = 0x0F,
    SecondFire = 0x10,
    Blue = 0x11,
    Green = 0x12,
    Flash = 0x13,
    Metal1 = 0x14,
    Candle1 = 0x15,
    Tassle1 = 0x16,
    SpellMagic = 0x17,
    BrightYellow3 = 0x18,
    Brighter = 0x19,
    Bright = 0x1A,
    SpellRed = 0x1B,
    SpellPurple = 0x1C,
    Paladin = 0x1D,
    FireyBlob = 0x1E,
    Cloud1 = 0x1F,
    DigestiveAcid = 0x20,
    DirtyGrey1 = 0x21,
    Bones = 0x22,
}
