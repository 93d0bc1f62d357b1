namespace QUAVIRA.Content.ExeTables;

/// <summary>Reads the three model-name tables and the extension table from the EXE.</summary>
public static class ModelNameTablesReader
{
    private const int ItemCount = 240;
    private const int PropCount = 250;
    private const int MonsterCount = 121;
    private const int ExtensionCount = 64;

    private const uint ItemTableAddress = 0x005DB3B8;
    private const uint PropTableAddress = 0x005E27D5;
    private const uint MonsterTableAddress = 0x005DFFA8;
    private const uint ExtensionTableAddress = 0x005E76F0;

    /// <summary>
    /// Names are fixed 80-byte fields. Rows are 81 bytes in the item and prop tables (name plus
    /// first extension byte), 85 in the monster table (adding a float) and 84 in the extension table.
    /// </summary>
    private const int NameSize = 80;

    /// <summary>
    /// Reads all four model tables.
    /// </summary>
    public static ModelNameTables Read(ExeImage exe) => new(
        ReadNamed(exe, ItemTableAddress, ItemCount),
        ReadNamed(exe, PropTableAddress, PropCount),
        ReadMonsters(exe),
        ReadExtensions(exe));

    /// <summary>Reads a names+first-extension table.</summary>
    private static List<ModelNameEntry> ReadNamed(ExeImage exe, uint address, int count)
    {
        // The reader covers the whole table, e.g. 240 items × 81 = 19,440 bytes.
        ByteReader rows = exe.ReaderAt(address, count * (NameSize + 1));
        List<ModelNameEntry> result = new(count);
        for (int i = 0; i < count; i++)
        {
            string name = rows.ReadFixedString(NameSize);
            result.Add(new ModelNameEntry(name, rows.ReadByte()));
        }

        return result;
    }

    /// <summary>Reads the monster table: name (80), first extension byte, float rate.</summary>
    private static List<MonsterModelEntry> ReadMonsters(ExeImage exe)
    {
        // Each monster row is 85 bytes, so 121 rows take 10,285 bytes.
        ByteReader rows = exe.ReaderAt(MonsterTableAddress, MonsterCount * (NameSize + 1 + 4));
        List<MonsterModelEntry> result = new(MonsterCount);
        for (int i = 0; i < MonsterCount; i++)
        {
            string name = rows.ReadFixedString(NameSize);
            byte firstExtension = rows.ReadByte();
            result.Add(new MonsterModelEntry(new ModelNameEntry(name, firstExtension), rows.ReadSingle()));
        }

        return result;
    }

    /// <summary>Reads the extension table: name (80), kind byte, next byte, value short.</summary>
    private static List<ModelExtension> ReadExtensions(ExeImage exe)
    {
        ByteReader rows = exe.ReaderAt(ExtensionTableAddress, ExtensionCount * (NameSize + 4));
        List<ModelExtension> result = new(ExtensionCount);
        for (int i = 0; i < ExtensionCount; i++)
        {
            string name = rows.ReadFixedString(NameSize);
            byte kind = rows.ReadByte();
            // Only kinds 0 to 2 are accepted. Any other byte fails the whole read instead of
            // becoming an undefined enum value.
            if (kind is not (0 or 1 or 2))
            {
                throw rows.Fail($"model extension {i}: unknown kind {kind}");
            }

            // C# evaluates arguments left to right, so the next byte is read before the short
            // value. Reordering the arguments would change which bytes fill which field.
            result.Add(new ModelExtension(name, (ModelExtensionKind)kind, rows.ReadByte(), rows.ReadInt16()));
        }

        return result;
    }
}
