namespace QUAVIRA.Core.Items;

/// <summary>One spell entry: its id, school, circle level, slot, mana cost, and whether it needs a target.</summary>
public readonly record struct SpellPlace(short Id, sbyte School, byte Level, byte Slot, short Mana, byte NeedsTarget = 0);
