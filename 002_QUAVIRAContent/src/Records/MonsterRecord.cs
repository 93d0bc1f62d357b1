namespace QUAVIRA.Content.Records;

/// <summary>
/// One 4-byte equipment slot, stored as a kind byte, a chance byte, then a short item id.
/// </summary>
public readonly record struct MonsterEquipment(byte Kind, byte ChancePercent, short ItemId);

/// <summary>
/// One D6MONS.DAT record, fully decoded and class-agnostic.  This layer
/// carries the identity half (name, gender, clan, role) and the remaining
/// fields.
/// </summary>
public sealed class MonsterRecord : IRecord
{
    public required int Id { get; init; }
    /// <summary>
    /// The whole raw record, kept so MonsterFightFields can read fields by offset. The properties
    /// below are decoded from it when the record is parsed.
    /// </summary>
    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    public required string Name { get; init; }
    public required short CreatureClass { get; init; }
    public required short NpcId { get; init; }
    public required short Gender { get; init; }
    public required short Clan { get; init; }
    public required short Role { get; init; }
    public required short Alignment { get; init; }
    /// <summary>
    /// ReservedNN names give the field's byte offset in hex, so renaming one hides where it lives.
    /// Reserved78 is at 120 and Reserved12C at 300.
    /// </summary>
    public required short Reserved22 { get; init; }
    public required short Weight { get; init; }
    public required short Reserved26 { get; init; }
    public required int Speed { get; init; }
    public required short[] Abilities { get; init; }
    public required short[] Resistances { get; init; }
    /// <summary>
    /// HitPoints and GroupSize are 12-byte dice in the file, at 108..119 and 316..327.
    /// </summary>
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
    public required short[] Overlays { get; init; }
    public required MonsterEquipment[] Equipment { get; init; }
    public required short[] Mana { get; init; }
    /// <summary>
    /// Spells is 16 raw bytes at 264..279.
    /// </summary>
    public required byte[] Spells { get; init; }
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
    public required DiceRoll GroupSize { get; init; }
    public required short CompanionPercent { get; init; }
    public required short CompanionA { get; init; }
    public required short CompanionB { get; init; }
    public required short SoundRecord { get; init; }

    /// <summary>
    /// Id is padded to three digits, so id 7 gives "#007 Name". Larger ids print all their digits.
    /// </summary>
    public override string ToString() => $"#{Id:000} {Name}";
}
