/*
 * Decodes the 284-byte item records through FixedRecordFile, so record ids run from 1 and each
 * record is read from its own slice. Decode reads fields in file order and uses Seek to jump over
 * bytes it does not read. Every value lands in one ItemRecord, together with the raw record bytes.
 */
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Content.Records;

public static class ItemDatabase
{
    private const int RecordSize = 284;
    private const int NameSize = 22;
    private const int SpecialAttackCount = 4;
    private const int ResistTypeCount = 16;

    public static RecordTable<ItemRecord> Parse(ReadOnlyMemory<byte> file) =>
        FixedRecordFile.Parse(file, RecordSize, "D6ITEM.DAT", Decode);

    /// <summary>
    /// The reader covers only this record's slice, so each Seek offset below counts from the
    /// record's first byte.
    /// </summary>
    private static ItemRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6ITEM.DAT record {id}");

        string name = reader.ReadFixedString(NameSize);
        string unidentifiedName = reader.ReadFixedString(NameSize);
        // Names take 22 bytes each, so the type sits at byte 44, followed by six fields that end
        // at byte 56.
        var type = (ItemType)reader.ReadInt16();
        short subtype = reader.ReadInt16();
        short icon = reader.ReadInt16();
        short weight = reader.ReadInt16();
        byte invokeKind = reader.ReadByte();
        byte invokeParameter = reader.ReadByte();
        short invokeConsumes = reader.ReadInt16();
        // Bytes 56 to 59 are skipped, and the use mode is read at byte 60.
        reader.Seek(44 + 16);
        byte useMode = reader.ReadByte();
        // Durability starts at 76, followed by price and spell, ending at byte 94.
        reader.Seek(76);
        var durability = FixedRecordFile.ReadDice(reader);
        int price = reader.ReadInt32();
        short spell = reader.ReadInt16();
        // Charges start at 96. The reads through curse ticks end at byte 120, and bytes 120 to 149
        // are skipped.
        reader.Seek(96);
        var charges = FixedRecordFile.ReadDice(reader);
        int readTextId = reader.ReadInt32();
        var restrictions = (ItemRestrictions)reader.ReadUInt32();
        byte cursed = reader.ReadByte();
        byte curseEffect = reader.ReadByte();
        short curseTicks = reader.ReadInt16();
        // Byte 150 holds the reserved word, so the flags land at byte 152.
        reader.Seek(108 + 42);
        ushort reserved96 = reader.ReadUInt16();
        var flags = (ItemFlags)reader.ReadUInt16();
        // Range starts at 156, and the fields through the second attack flag byte end at 174.
        reader.Seek(152 + 4);
        int range = reader.ReadInt32();
        int minimumRange = reader.ReadInt32();
        int reservedA4 = reader.ReadInt32();
        short minimumStrength = reader.ReadInt16();
        short ammoType = reader.ReadInt16();
        byte attackFlags = reader.ReadByte();
        byte attackFlags2 = reader.ReadByte();
        // Damage dice start at 176, and the two extra shorts fill bytes 188 to 191.
        reader.Seek(156 + 20);
        var damage = FixedRecordFile.ReadDice(reader);
        var damageExtra = FixedRecordFile.ReadInt16s(reader, 2);

        // Four 8-byte special attacks fill bytes 192 to 223. Each is a mode byte, a damage type
        // byte, a short and an int.
        var specialAttacks = new SpecialAttack[SpecialAttackCount];
        for (int n = 0; n < specialAttacks.Length; n++)
        {
            byte mode = reader.ReadByte();
            byte damageType = reader.ReadByte();
            short dice = reader.ReadInt16();
            int probability = reader.ReadInt32();
            specialAttacks[n] = new SpecialAttack(mode, damageType, dice, probability);
        }

        // Sixteen resistance bytes, one per resist type, fill bytes 240 to 255.
        reader.Seek(240);
        byte[] resistances = reader.ReadBytes(ResistTypeCount);
        // Nine shorts follow from byte 260 to 277, then skill and the enchantment mask fill the
        // last four bytes, 280 to 283.
        reader.Seek(260);
        short enchantment = reader.ReadInt16();
        short hitBonus = reader.ReadInt16();
        short penalty = reader.ReadInt16();
        short armorClass = reader.ReadInt16();
        short regeneration = reader.ReadInt16();
        short reserved10E = reader.ReadInt16();
        short toughness = reader.ReadInt16();
        short costume = reader.ReadInt16();
        short model = reader.ReadInt16();
        reader.Seek(280);
        short skill = reader.ReadInt16();
        var allowedEnchantments = (EnchantmentMask)reader.ReadUInt16();

        return new ItemRecord
        {
            Id = id,
            RecordBytes = bytes,

            Name = name,
            UnidentifiedName = unidentifiedName,
            Type = type,
            Subtype = subtype,
            Icon = icon,
            Weight = weight,

            InvokeKind = invokeKind,
            InvokeParameter = invokeParameter,
            InvokeConsumes = invokeConsumes,
            UseMode = useMode,

            Durability = durability,
            Price = price,
            Spell = spell,
            Charges = charges,
            ReadTextId = readTextId,

            Restrictions = restrictions,
            Cursed = cursed,
            CurseEffect = curseEffect,
            CurseTicks = curseTicks,
            Reserved96 = reserved96,
            Flags = flags,

            Range = range,
            MinimumRange = minimumRange,
            ReservedA4 = reservedA4,
            MinimumStrength = minimumStrength,
            AmmoType = ammoType,
            AttackFlags = attackFlags,
            AttackFlags2 = attackFlags2,

            Damage = damage,
            DamageExtra = damageExtra,
            SpecialAttacks = specialAttacks,
            Resistances = resistances,

            Enchantment = enchantment,
            HitBonus = hitBonus,
            Penalty = penalty,
            ArmorClass = armorClass,
            Regeneration = regeneration,
            Reserved10E = reserved10E,
            Toughness = toughness,
            Costume = costume,
            Model = model,
            Skill = skill,
            AllowedEnchantments = allowedEnchantments,
        };
    }
}
