/*
 * Holds one monster definition as an immutable value. Every property is required and init-only, so
 * an object initializer must set all of them and none can change afterwards. The raw record bytes
 * are kept alongside the decoded fields. The DiceRoll, MonsterEquipment and flag types carry the
 * grouped values.
 */
using System.Collections.Immutable;

namespace QUAVIRA.Content.Records;

/// <summary>
/// As a sealed record, it gets compiler-generated value equality and with-expressions. A
/// with-expression copies members shallowly, so the new record shares the source's lists and byte
/// memory.
/// </summary>
public sealed record MonsterRecord
{
    public required int Id { get; init; }
    /// <summary>
    /// Record equality compares a ReadOnlyMemory by its backing object, start and length, not by
    /// its content. Two records decoded from separate buffers holding identical bytes are therefore
    /// unequal.
    /// </summary>
    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    public required string Name { get; init; }
    public required short CreatureClass { get; init; }
    public required short NpcId { get; init; }
    public required short Gender { get; init; }
    public required short Clan { get; init; }
    public required short Role { get; init; }
    public required short Alignment { get; init; }
    public required short Reserved22 { get; init; }
    public required short Weight { get; init; }
    public required short Reserved26 { get; init; }
    public required int Speed { get; init; }

    /// <summary>
    /// Under record equality, the list properties compare by reference rather than by element.
    /// Nothing in this type fixes how many entries they hold.
    /// </summary>
    public required IReadOnlyList<short> Abilities { get; init; }
    public required IReadOnlyList<short> Resistances { get; init; }

    public required DiceRoll HitPoints { get; init; }
    public required short Reserved78 { get; init; }
    public required short Hit { get; init; }
    public required short Parry { get; init; }
    public required short Armor { get; init; }
    public required short KungFu { get; init; }
    public required short BloodType { get; init; }
    public required short NpcAnimationA { get; init; }
    public required short NpcAnimationB { get; init; }
    public required short Shadow { get; init; }
    public required short Reach { get; init; }
    public required short Reserved8C { get; init; }
    public required short HitSoundVariant { get; init; }
    public required short SpecialPowerA { get; init; }
    public required short SpecialPowerB { get; init; }
    public required int SpecialRange { get; init; }
    public required int ModelHeight { get; init; }
    public required int Experience { get; init; }
    public required short DropTreasure { get; init; }
    public required short CarriedTreasure { get; init; }
    public required short Model { get; init; }

    public required IReadOnlyList<short> Overlays { get; init; }
    public required IReadOnlyList<MonsterEquipment> Equipment { get; init; }
    public required IReadOnlyList<short> Mana { get; init; }
    public required IReadOnlyList<byte> Spells { get; init; }
    public required byte MeleePercent { get; init; }
    public required byte SpellPercent { get; init; }
    public required byte Reserved11A { get; init; }
    public required byte SpecialAPercent { get; init; }
    public required byte SpecialBPercent { get; init; }
    public required byte StealPercent { get; init; }
    public required byte Reserved120 { get; init; }
    public required byte FlyPercent { get; init; }
    public required int AttackDelay { get; init; }
    public required int Reserved12C { get; init; }

    public required MonsterBodyFlags BodyFlags { get; init; }
    public required MonsterMovementFlags MovementFlags { get; init; }
    public required MonsterSpecialFlags SpecialFlags { get; init; }

    /// <summary>
    /// Group size uses the same DiceRoll type as HitPoints, so both are dice expressions rather
    /// than single numbers.
    /// </summary>
    public required DiceRoll GroupSize { get; init; }
    public required short CompanionPercent { get; init; }
    public required short CompanionA { get; init; }
    public required short CompanionB { get; init; }
    public required short SoundRecord { get; init; }
}
