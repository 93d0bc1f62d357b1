namespace QUAVIRA.Core.Missiles;

/// <summary>
/// How far a missile's flight has come.
/// </summary>
public enum MissileEnd : byte
{
    /// <summary>
    /// Backed by a byte. Flying is 0, so a zeroed missile counts as still flying.
    /// </summary>
    Flying,
    Over,
    AtBody,
}
