namespace QUAVIRA.HostApi;

/// <summary>
/// What a placed object is on screen.
/// </summary>
public enum SceneObjectKind : byte
{
    /// <summary>
    /// Creature is zero, so a default-initialized value reads as a creature.
    /// </summary>
    Creature = 0x00,
    Prop = 0x01,
    Item = 0x02,
    Effect = 0x03,
    Other = 0x04,
}
