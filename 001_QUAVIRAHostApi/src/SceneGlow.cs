namespace QUAVIRA.HostApi;

/// <summary>
/// Values run 0x00 through 0x12 without gaps, nineteen glows in all.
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
}
