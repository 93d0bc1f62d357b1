/*
 * Decodes D6TREAS.DAT as 200-byte records, each read by Decode into ten TreasureEntry values with
 * the raw bytes kept alongside; FixedRecordFile does the splitting and hands each record's id and
 * bytes to Decode.
 */
using System.Buffers.Binary;

namespace QUAVIRA.Content.Records;

/// <summary>The source of one extra equipped item.</summary>
public enum TreasureEntryKind
{
    None = 0,
    Item = 1,
    Cell = 2,
    Curse = 3,
    Special = 8,
    Book = 9,
}

/// <summary>One extra equipped item carried by a treasure record.</summary>
public readonly record struct TreasureEntry(
    TreasureEntryKind Kind,
    short ChancePercent,
    int ValueA,
    int ValueB,
    int ValueC,
    short PercentA,
    short PercentB);

/// <summary>One 200-byte D6TREAS.DAT record.</summary>
public sealed record TreasureRecord
{
    public required int Id { get; init; }
    public required ReadOnlyMemory<byte> RecordBytes { get; init; }
    public required IReadOnlyList<TreasureEntry> Entries { get; init; }
}

/// <summary>The treasure record database stored in D6TREAS.DAT.</summary>
public static class TreasureDatabase
{
    private const int RecordSize = 200;
    /// <summary>
    /// Each entry takes 2+2+4+4+4+2+2 = 20 bytes, so ten entries fill the 200-byte record exactly;
    /// entry i starts at byte 20*i.
    /// </summary>
    private const int EntryCount = 10;

    /// <summary>Parses the fixed-width treasure record payload.</summary>
    public static RecordTable<TreasureRecord> Parse(ReadOnlyMemory<byte> file)
        => FixedRecordFile.Parse<TreasureRecord>(file, RecordSize, "D6TREAS.DAT", Decode);

    private static TreasureRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6TREAS.DAT record {id}");
        var entries = new TreasureEntry[EntryCount];

        for (int i = 0; i < entries.Length; i++)
        {
            // C# evaluates arguments left to right, so the reads happen in field order; the kind
            // is cast without a check, so codes such as 4 to 7 stay as unnamed values.
            entries[i] = new TreasureEntry(
                (TreasureEntryKind)reader.ReadInt16(),
                reader.ReadInt16(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt16(),
                reader.ReadInt16());
        }

        return new TreasureRecord
        {
            Id = id,
            RecordBytes = bytes,
            Entries = entries,
        };
    }
}
