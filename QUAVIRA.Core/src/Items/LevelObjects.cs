using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Items;

/// <summary>
/// The level's object set, keyed by slot index.
/// </summary>
/// <remarks>
/// A slot is in use when <see cref="Slots"/> holds an object for it.
/// </remarks>
public sealed class LevelObjects
{
    /// <summary>The table capacity.</summary>
    public const int Capacity = 5120;

    /// <summary>The first slot of the level's range.</summary>
    public int First;

    /// <summary>The slot past the last one taken.</summary>
    public int End;

    /// <summary>The record kind an adopted body is given.</summary>
    private const byte ItemKind108 = 3;
    /// <summary>Per slot, the low word of an adopted body's former tag.</summary>
    public int[] Data { get; } = new int[Capacity];

    /// <summary>The kept objects, by slot index.</summary>
    public Dictionary<int, LevelObject> Slots { get; } = [];

    /// <summary>The slot's object, or null when the slot is unused.</summary>
    public LevelObject? this[int slot] => Slots.GetValueOrDefault(slot);

    /// <summary>
    /// The first unused slot between <see cref="First"/> and <see cref="End"/>, else the slot at <see cref="End"/>,
    /// which is then raised.
    /// </summary>
    /// <exception cref="InvalidOperationException">The table is full.</exception>
    public int TakeSlot()
    {
        // The lowest gap in First..End is reused before the range grows.
        for (int slot = First;slot < End;slot++)
        if (!Slots.ContainsKey(slot))
        return slot;
        // End + 1 must stay under the capacity, so the highest slot handed out is 5118; e.g. End
        // 5119 throws.
        if (End + 1 >= Capacity)
        throw new InvalidOperationException($"no free terrain object slot (the tables hold {Capacity})");
        // The slot is not entered in Slots here. Until the caller stores an object, TakeSlot will
        // offer it again.
        return End++;
    }

    /// <summary>
    /// Takes a slot for a loose body: keeps the low word of its tag, marks its record kind and tags it as the item in
    /// that slot. Returns the slot.
    /// </summary>
    public int Adopt(WorldObject loose)
    {
        int slot = TakeSlot();
        // The old tag's low 16 bits are kept before the tag is overwritten.
        Data[slot] = (int)loose.ObjectTag & 0xFFFF;
        loose.Flags108 = ItemKind108;
        loose.ObjectTag = ObjectRef.Item(slot).Value;
        return slot;
    }
}
