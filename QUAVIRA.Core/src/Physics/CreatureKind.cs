namespace QUAVIRA.Core.Physics;

/// <summary>
/// The bits of a <see cref="CreatureType"/>'s KindFlags byte that the path finder asks about. The
/// walker reads the same bits under its own names: the two nav-point bits are its no-water (8) and
/// water-only (32) kinds, and the kinds that never wander are its animal (2), bird (64) and water
/// (128) kinds.
/// </summary>
public static class CreatureKind
{
    public const int Sneaker = 0x02;
    /// <summary>
    /// Alone it keeps the kind on AltKind (water) points; with <see cref="AltNavPoints"/> it may
    /// use both.
    /// </summary>
    public const int NormalNavPoints = 0x08;
    public const int AltNavPoints = 0x20;
    public const int Transforms = 0x40;
    public const int Briefcase = 0x80;
}

/// <summary>
/// The KindFlags2 byte's bit the path finder asks about (the walker's paralytic kind).
/// </summary>
public static class CreatureKind2
{
    public const int Droid = 0x01;
}
