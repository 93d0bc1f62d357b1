using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// The creature slot array: the party's six slots followed by the other
/// creatures.
/// </summary>
public sealed class CreatureTable
{
    /// <summary>The fixed slot count of the creature array.</summary>
    public const int Slots = 200;

    /// <summary>The party occupies creature slots 0..5.</summary>
    public const int PartySlots = 6;

    /// <summary>The target word none.</summary>
    public const int NoTarget = -1;

    /// <summary>
    /// All 200 slots are created up front, so the indexer never returns null for a valid index.
    /// </summary>
    private readonly Creature[] _slots = new Creature[Slots];

    public CreatureTable()
    {
        for (int i = 0; i < Slots; i++)
        {
            _slots[i] = new Creature();
        }
    }

    /// <summary>
    /// The creature-set count.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// An index outside 0 to 199 throws.
    /// </summary>
    public Creature this[int slot] => _slots[slot];
}
