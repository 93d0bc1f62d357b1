/*
 * Builds a 1000-slot table indexed by item id from the same 284-byte item records, reading only
 * some fields at fixed offsets. Slot 0, and every id above the stored count, holds a default
 * ItemKind.
 */
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Content.Records;

public static class ItemKindReader
{
    public const int Slots = 1000;
    private const int RecordSize = 284;
    private const int SpecialCount = 4;

    public static IReadOnlyList<ItemKind> Read(ReadOnlyMemory<byte> file)
    {
        var reader = new ByteReader(file, "D6ITEM.DAT");
        int count = reader.ReadInt32();
        // A count of 999 fills every slot, while 1000 or more would not fit beside the slot 0
        // entry.
        if (count is < 0 or >= Slots)
            throw reader.Fail($"item count {count} outside 0..{Slots - 1}");

        var items = new ItemKind[Slots];
        items[0] = new ItemKind();                       // no-item id
        for (int id = 1; id < Slots; id++)
            items[id] = id <= count ? ReadKind(file, id) : new ItemKind();
        return items;
    }

    /// <summary>
    /// The reader spans the whole file, so each local helper seeks to the record offset plus a
    /// field offset before reading. Record 1 starts at byte 284, since slot 0 of the file holds the
    /// count. Only a file that ends inside this record is rejected, and bytes after the last record
    /// are not checked.
    /// </summary>
    private static ItemKind ReadKind(ReadOnlyMemory<byte> file, int id)
    {
        int offset = id * RecordSize;
        var reader = new ByteReader(file, $"D6ITEM.DAT record {id}");

        Dice ReadDice(int at) { reader.Seek(offset + at); return new Dice(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()); }
        short Int16At(int at) { reader.Seek(offset + at); return reader.ReadInt16(); }
        int Int32At(int at) { reader.Seek(offset + at); return reader.ReadInt32(); }
        byte ByteAt(int at) { reader.Seek(offset + at); return reader.ReadByte(); }

        if (file.Length < offset + RecordSize)
            throw reader.Fail($"file of {file.Length} bytes ends inside record {id}");

        var specials = new WeaponSpecial[SpecialCount];
        for (int battle = 0; battle < SpecialCount; battle++)
        {
            // Specials are 8 bytes apiece from byte 192 of the record, so the third one starts at
            // 208.
            reader.Seek(offset + 192 + 8 * battle);
            specials[battle] = new WeaponSpecial(reader.ReadByte(), reader.ReadByte(), reader.ReadInt16(), reader.ReadInt32());
        }

        return new ItemKind
        {
            Category = Int16At(44),
            WeaponKind = Int16At(46),
            Provokes = ByteAt(60),
            Durability = ReadDice(76),
            Flags = Int16At(152),
            Reach = Int32At(156),
            MinimumReach = Int32At(160),
            StrengthNeeded = Int16At(168),
            AmmunitionKind = Int16At(170),
            StyleA = ByteAt(172),
            StyleB = ByteAt(173),
            Damage = ReadDice(176),
            Parry = Int16At(188),
            Specials = specials,
            Heft = Int16At(260),
            HitBonus = Int16At(262),
            ArmorValue = Int16At(266),
            Toughness = Int16At(272),
            Skill = Int16At(280),
            EnchantKinds = (ushort)Int16At(282),
        };
    }
}
