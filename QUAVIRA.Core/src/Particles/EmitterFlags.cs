namespace QUAVIRA.Core.Particles;

/// <summary>
/// The emitter flags.
/// </summary>
[System.Flags]
public enum EmitterFlags
{
    /// <summary>No flag: a free slot.</summary>
    None = 0,

    /// <summary>Handle in use.</summary>
    Used = 0x0001,

    /// <summary>Carries particles.</summary>
    CarriesParticles = 0x0002,

    /// <summary>Aims at its target.</summary>
    Aimed = 0x0004,

    /// <summary>Bounces.</summary>
    Bounces = 0x0008,

    /// <summary>Stops at the level.</summary>
    StopsAtLevel = 0x0010,

    /// <summary>Fixed speed and direction.</summary>
    Fixed = 0x0020,

    /// <summary>Cone emitter.</summary>
    Cone = 0x0040,

    /// <summary>Ring emitter.</summary>
    Ring = 0x0080,

    /// <summary>A single direction.</summary>
    OneWay = 0x0100,

    /// <summary>Steered.</summary>
    Steered = 0x0200,

    /// <summary>Still-picture frame selection.</summary>
    StillPictures = 0x0400,

    /// <summary>Lasting.</summary>
    Lasting = 0x0800,

    /// <summary>Endless.</summary>
    Endless = 0x1000,

    /// <summary>Held.</summary>
    Held = 0x2000,

    /// <summary>Stops at water.</summary>
    StopsAtWater = 0x4000,
}
