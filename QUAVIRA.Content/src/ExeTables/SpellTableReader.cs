/*
 * Decodes the 105 fixed 48-byte spell rows at one EXE address, field by field in byte order, into
 * SpellRecord values. Two padding cells in each row must be zero. After all rows are read, the ids
 * must be exactly 1..105 in some order. Any breach throws through the reader's Fail.
 */
namespace QUAVIRA.Content.ExeTables;

/// <summary>Reads the 105-entry spell table (`SPELLS.md`).</summary>
public static class SpellTableReader
{
    /// <summary>Row count.</summary>
    public const int SpellCount = 105;

    private const uint TableAddress = 0x005D7D80;
    /// <summary>
    /// Layout: name 0x00–0x1F, id 0x20, school 0x22, level 0x23, slot 0x24, pad 0x25, cast time
    /// 0x26, mana 0x28, four single bytes 0x2A–0x2D, pad 0x2E; 0x30 = 48 bytes.
    /// </summary>
    private const int RecordSize = 48;
    private const int NameSize = 32;

    /// <summary>Reads all 105 records. Throws on any non-zero pad or non-permutation ids.</summary>
    public static IReadOnlyList<SpellRecord> Read(ExeImage exe)
    {
        ByteReader rows = exe.ReaderAt(TableAddress, SpellCount * RecordSize);
        SpellRecord[] spells = new SpellRecord[SpellCount];
        for (int row = 0; row < SpellCount; row++)
        {
            string name = rows.ReadFixedString(NameSize);
            short id = rows.ReadInt16();
            // Read as a signed byte, so a raw 0xFF becomes -1 before the cast to SpellSchool.
            SpellSchool school = (SpellSchool)rows.ReadSByte();
            byte level = rows.ReadByte();
            byte slot = rows.ReadByte();
            RequireZero(rows, rows.ReadByte(), row, "byte +0x25");
            short castTime = rows.ReadInt16();
            short mana = rows.ReadInt16();
            byte needsTarget = rows.ReadByte();
            byte flags = rows.ReadByte();
            SpellTargeting targeting = (SpellTargeting)rows.ReadByte();
            byte animation = rows.ReadByte();
            RequireZero(rows, rows.ReadInt16(), row, "padding word +0x2E");

            spells[row] = new SpellRecord(name, id, school, level, slot, castTime, mana,
                needsTarget, flags, targeting, animation);
        }

        // Sorting the ids and comparing them with 1..105 catches duplicates, zero, negative and
        // out-of-range ids all at once. For example, two rows with id 7 leave one number missing,
        // so the sequences differ.
        if (!spells.Select(s => (int)s.Id).Order().SequenceEqual(Enumerable.Range(1, SpellCount)))
        {
            throw rows.Fail("spell ids are not a permutation of 1..105");
        }

        return spells;
    }

    /// <summary>The table's padding cells are always zero — assert rather than hand-wave.</summary>
    private static void RequireZero(ByteReader r, int value, int row, string what)
    {
        if (value != 0)
        {
            throw r.Fail($"spell row {row}: {what} is {value}, expected 0");
        }
    }
}
