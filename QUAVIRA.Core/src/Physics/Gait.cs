namespace QUAVIRA.Core.Physics;

/// <summary>
/// The pace a creature moves at, held in <see cref="Creature.Gait"/>. The walking pace is 0, which
/// is also the value every reset writes; running is 4 (flying, 5, stays with the walker).
/// </summary>
public static class Gait
{
    public const short Walking = 0;
    public const short Running = 4;

    /// <summary>The pace a reset leaves: walking.</summary>
    public const short Default = Walking;
}
