namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// BurnHoop is 0, so a default kind reads as BurnHoop.
/// </summary>
public enum EffectModelKind
{
    BurnHoop = 0,
    Vortex = 1,
    Eye = 2,
    Fist = 3,
    Skull = 4,
    Disc = 5,
    Sphere = 6,
    Crate = 7,
    Barrel = 8,
    Cylinder = 9,
    BlessCross = 10,
    Circle = 11,
    Collapse = 12,
    FireStorm = 13,
    RockStorm = 14,
    IceStorm = 15,
    IceRaven = 16,
    // The stone and the soul sphere an exploding model (kinds 80 and 79) breaks.
    Stone = 17,
    SoulSphere = 18,
}
