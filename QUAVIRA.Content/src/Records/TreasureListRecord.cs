namespace QUAVIRA.Content.Records;

/// <summary>One inclusive value range of a treasure-list slot.</summary>
/// <param name="First">Inclusive lower value.</param>
/// <param name="Last">Inclusive upper value.</param>
public readonly record struct ItemRange(short First, short Last);

/// <summary>
/// One <c>D6TRLIST.DAT</c> record (60 bytes): a 20-byte space-padded name and ten <c>(First,
/// Last)</c> pairs of <c>int16</c>.
/// </summary>
public sealed record TreasureListRecord
{
    /// <summary>The 1-based record number.</summary>
    public required int Id { get; init; }

    /// <summary>The raw 60 record bytes.</summary>
    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    /// <summary>Display name, trimmed of its space padding.</summary>
    public required string Name { get; init; }

    /// <summary>The ten slot ranges, in file order.</summary>
    public required IReadOnlyList<ItemRange> Ranges { get; init; }
}

/// <summary>
/// The loader for <c>D6TRLIST.DAT</c> — the treasure-list name and slot-range table.
/// </summary>
public static class TreasureListDatabase
{
    /// <summary>Bytes per record: a 20-byte name plus ten <c>int16</c> <c>First</c>/<c>Last</c>
    /// pairs (20 + 40 = 60).</summary>
    private const int RecordSize = 60;

    /// <summary>The fixed name-field width at the start of each record; trimmed of spaces.</summary>
    private const int NameSize = 20;

    /// <summary>The number of value ranges in each record.</summary>
    private const int RangeCount = 10;

    /// <summary>
    /// Parses <c>D6TRLIST.DAT</c>: a 1-based file of 60-byte records.
    /// </summary>
    /// <param name="file">The whole <c>D6TRLIST.DAT</c> file contents.</param>
    /// <returns>The table, with 1-based lookup by record number.</returns>
    public static RecordTable<TreasureListRecord> Parse(ReadOnlyMemory<byte> file) =>
        FixedRecordFile.Parse(file, RecordSize, "D6TRLIST.DAT", Decode);

    /// <summary>
    /// Decodes one 60-byte record: the name + ten <c>(First, Last)</c> pairs.
    /// </summary>
    private static TreasureListRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        // The reader consumes the record strictly in sequence, so the reads below must follow the
        // file layout: the name, then ten First/Last pairs (20 + 10 × 2 × 2 = 60 bytes).
        var reader = new ByteReader(bytes, $"D6TRLIST.DAT record {id}");
        string name = reader.ReadFixedString(NameSize);

        // Always exactly RangeCount entries, so every record exposes ten slots whatever their
        // values.
        var ranges = new ItemRange[RangeCount];
        // C# evaluates arguments left to right, so the first int16 read becomes First and the
        // second becomes Last.
        for (int r = 0; r < ranges.Length; r++)
            ranges[r] = new ItemRange(reader.ReadInt16(), reader.ReadInt16());

        return new TreasureListRecord { Id = id, RecordBytes = bytes, Name = name, Ranges = ranges };
    }
}
