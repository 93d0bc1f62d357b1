namespace QUAVIRA.Core.Missiles;

/// <summary>
/// What a missile touched.
/// </summary>
public enum MissileContact : byte
{
    /// <summary>
    /// Backed by a byte. None is 0 and so the default contact.
    /// </summary>
    None,
    Creature,
    Solid,
    Stuck,
}
