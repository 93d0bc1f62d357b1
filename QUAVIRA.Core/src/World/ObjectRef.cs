/*
 * Packs an object word as tag bits in the high part and a record index in the low 16 bits. The
 * factories OR one tag onto a slot, and each Is property tests a single tag bit, so one word can
 * report more than one kind.
 */
namespace QUAVIRA.Core.World;

/// <summary>
/// An object word: type tag bits in the high part, the record index in the low 16 bits.
/// </summary>
public readonly record struct ObjectRef(uint Value)
{
    public const uint CreatureTag = 0x20000000;
    public const uint ItemTag = 0x40000000;
    public const uint PropTag = 0x08000000;
    public const uint ShipPartTag = 0x04000000;
    public const uint HeldItemBit = 0x02000000;
    public const uint EntityTag = 0x80000000;
    public const uint IndexMask = 0xFFFF;

    public static ObjectRef Creature(int slot) => new(CreatureTag | (uint)slot);

    public static ObjectRef Item(int slot) => new(ItemTag | (uint)slot);

    public static ObjectRef Prop(int slot) => new(PropTag | (uint)slot);

    public static ObjectRef Of(int word) => new((uint)word);

    public bool IsCreature => (Value & CreatureTag) != 0;

    public bool IsItem => (Value & ItemTag) != 0;

    public bool IsProp => (Value & PropTag) != 0;

    /// <summary>
    /// Creature(5) gives 0x20000005, whose Index is 5.
    /// </summary>
    public int Index => (int)Value & 0xFFFF;

    public int Word => (int)Value;
}
