using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The bits of a party member's <see cref="Physics.Creature.AiFlags"/> that the march reads and
/// writes, single-bit masks on the same word as <see cref="CreatureFlags"/>.
/// </summary>
public static class MarchFlag
{
    /// <summary>Seen by nobody: the bit target searches and facing skip.</summary>
    public const int Invisible = 0x2;

    /// <summary>Sits on a mount without a saddle: the rider bit.</summary>
    public const int Captive = CreatureFlags.Rider;

    /// <summary>Marching inside its leader.</summary>
    public const int Marched = CreatureFlags.Marched;

    /// <summary>Under a move order (the bit a Move order sets).</summary>
    public const int Commanded = 0x10000;

    /// <summary>Travels on foot.</summary>
    public const int Walking = 0x100000;

    /// <summary>Comes down to the ground on taking the lead.</summary>
    public const int Touching = 0x400000;

    /// <summary>Travels in the water (the submerged bit).</summary>
    public const int Swimming = 0x4000000;
}
