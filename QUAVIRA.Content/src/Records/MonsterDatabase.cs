/*
 * Splits D6MONS.DAT into 340-byte records and turns each into a MonsterRecord that keeps both the
 * named fields and the raw record bytes. Parse gives the file, the record size and Decode to
 * FixedRecordFile, which calls Decode for each record with its id. Decode walks one record with a
 * single ByteReader in layout order and uses Seek to jump over gaps, so the order of the reads is
 * the layout itself: moving, adding or removing a read shifts every field after it.
 */
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Content.Records;

/// <summary>
/// D6MONS.DAT: 340-byte monster records, class-agnostic over one shared table.
/// The fight path reads the raw record through <see cref="MonsterFightFields"/>;
/// this layer decodes the identity half and the remaining fields.
/// </summary>
public static class MonsterDatabase
{
    private const int RecordSize = 340;
    private const int NameSize = 22;
    private const int AbilityCount = 8;
    private const int ResistTypeCount = 16;
    private const int OverlayCount = 5;
    private const int EquipmentCount = 16;
    private const int RealmCount = 6;
    private const int SpellBookSize = 16;

    public static RecordTable<MonsterRecord> Parse(ReadOnlyMemory<byte> file)
        => FixedRecordFile.Parse(file, RecordSize, "D6MONS.DAT", Decode);

    /// <summary>
    /// The id is used twice: in the label text given to the ByteReader and as the record's Id.
    /// </summary>
    private static MonsterRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var r = new ByteReader(bytes, $"D6MONS.DAT record {id}");

        // The name fills bytes 0-21, so the Int16 run starts at 22. Each Reserved name carries its
        // hex offset: Reserved22 is read at 0x22 = 34, after five Int16s at 22-33.
        var name = r.ReadFixedString(NameSize);
        var creatureClass = r.ReadInt16();
        var npcId = r.ReadInt16();
        var gender = r.ReadInt16();
        var clan = r.ReadInt16();
        var role = r.ReadInt16();
        var alignment = r.ReadInt16();
        var reserved22 = r.ReadInt16();
        var weight = r.ReadInt16();
        var reserved26 = r.ReadInt16();
        var speed = r.ReadInt32();
        // The eight abilities cover bytes 44-59, the block that MonsterFightFields.Scores reads at
        // offset 44.
        var abilities = FixedRecordFile.ReadInt16s(r, AbilityCount);
        // Seek takes an absolute offset within the record, as the later Reserved offsets confirm.
        // It skips bytes 60-75 and puts the sixteen resistances at 76-107.
        r.Seek(76);
        var resistances = FixedRecordFile.ReadInt16s(r, ResistTypeCount);
        var hitPoints = FixedRecordFile.ReadDice(r);
        var reserved78 = r.ReadInt16();
        var hit = r.ReadInt16();
        var parry = r.ReadInt16();
        var armor = r.ReadInt16();
        var kungFu = r.ReadInt16();
        var bloodType = r.ReadInt16();
        var npcAnimationA = r.ReadInt16();
        var npcAnimationB = r.ReadInt16();
        var shadow = r.ReadInt16();
        var reach = r.ReadInt16();
        // Reserved8C lands at 0x8C = 140: Reserved78 sits at 0x78 = 120, then nine Int16s fill
        // bytes 122-139.
        var reserved8C = r.ReadInt16();
        var hitSoundVariant = r.ReadInt16();
        var specialPowerA = r.ReadInt16();
        var specialPowerB = r.ReadInt16();
        var specialRange = r.ReadInt32();
        var modelHeight = r.ReadInt32();
        // Experience is read at 156: the special powers sit at 144 and 146, then two Int32s at 148
        // and 152.
        var experience = r.ReadInt32();
        // This skips bytes 160-161.
        r.Seek(162);
        var dropTreasure = r.ReadInt16();
        var carriedTreasure = r.ReadInt16();
        // The treasure pair ends at 166, so this skips bytes 166-175 and reads the model at 176.
        r.Seek(176);
        var model = r.ReadInt16();
        var overlays = FixedRecordFile.ReadInt16s(r, OverlayCount);
        // Each entry is 4 bytes: two single bytes, then an Int16. C# evaluates constructor
        // arguments left to right, so the reads happen in that order. Sixteen entries fill bytes
        // 188-251.
        var equipment = new MonsterEquipment[EquipmentCount];
        for (var i = 0; i < equipment.Length; i++)
            equipment[i] = new(r.ReadByte(), r.ReadByte(), r.ReadInt16());
        var mana = FixedRecordFile.ReadInt16s(r, RealmCount);
        // The spell book is 16 raw bytes at 264-279. Single-byte percentages follow from 280,
        // which is why Reserved11A sits at 0x11A = 282.
        var spells = r.ReadBytes(SpellBookSize);
        var meleePercent = r.ReadByte();
        var spellPercent = r.ReadByte();
        var reserved11A = r.ReadByte();
        var specialAPercent = r.ReadByte();
        var specialBPercent = r.ReadByte();
        var stealPercent = r.ReadByte();
        // This skips bytes 286-287, so Reserved120 is at 0x120 = 288.
        r.Seek(288);
        var reserved120 = r.ReadByte();
        var flyPercent = r.ReadByte();
        // This skips bytes 290-295, so the delay Int32 starts at 296 and Reserved12C at 0x12C =
        // 300, the offset MonsterFightFields.BowDelay reads.
        r.Seek(296);
        var attackDelay = r.ReadInt32();
        var reserved12C = r.ReadInt32();
        // The three flag bytes at 304-306 are cast straight to their enums, so bits with no named
        // member keep their values.
        var bodyFlags = (MonsterBodyFlags)r.ReadByte();
        var movementFlags = (MonsterMovementFlags)r.ReadByte();
        var specialFlags = (MonsterSpecialFlags)r.ReadByte();
        r.Seek(316);
        var groupSize = FixedRecordFile.ReadDice(r);
        var companionPercent = r.ReadInt16();
        var companionA = r.ReadInt16();
        var companionB = r.ReadInt16();
        var soundRecord = r.ReadInt16();

        // RecordBytes keeps the raw bytes beside the decoded fields, and MonsterFightFields reads
        // from them.
        return new()
        {
            Id = id, RecordBytes = bytes, Name = name,
            CreatureClass = creatureClass, NpcId = npcId, Gender = gender, Clan = clan,
            Role = role, Alignment = alignment, Reserved22 = reserved22, Weight = weight,
            Reserved26 = reserved26, Speed = speed, Abilities = abilities,
            Resistances = resistances, HitPoints = hitPoints, Reserved78 = reserved78,
            Hit = hit, Parry = parry, Armor = armor, KungFu = kungFu, BloodType = bloodType,
            NpcAnimationA = npcAnimationA, NpcAnimationB = npcAnimationB, Shadow = shadow,
            Reach = reach, Reserved8C = reserved8C, HitSoundVariant = hitSoundVariant,
            SpecialPowerA = specialPowerA, SpecialPowerB = specialPowerB,
            SpecialRange = specialRange, ModelHeight = modelHeight, Experience = experience,
            DropTreasure = dropTreasure, CarriedTreasure = carriedTreasure, Model = model,
            Overlays = overlays, Equipment = equipment, Mana = mana, Spells = spells,
            MeleePercent = meleePercent, SpellPercent = spellPercent, Reserved11A = reserved11A,
            SpecialAPercent = specialAPercent, SpecialBPercent = specialBPercent,
            StealPercent = stealPercent, Reserved120 = reserved120, FlyPercent = flyPercent,
            AttackDelay = attackDelay, Reserved12C = reserved12C,
            BodyFlags = bodyFlags, MovementFlags = movementFlags, SpecialFlags = specialFlags,
            GroupSize = groupSize, CompanionPercent = companionPercent,
            CompanionA = companionA, CompanionB = companionB, SoundRecord = soundRecord,
        };
    }
}
