/*
 * Reads D6NPC.DAT as fixed 36-byte records through FixedRecordFile.Parse, which is given Decode to
 * turn each record's id and bytes into an NpcRecord. Decode reads every field in order with one
 * ByteReader and also keeps the record's bytes.
 */
namespace QUAVIRA.Content.Records;

public static class NpcDatabase
{
    /// <summary>
    /// 24 name bytes plus 12 bytes of numbers: one uint32 and four uint16s (4 + 4 × 2), for 36
    /// bytes a record.
    /// </summary>
    private const int RecordSize = 24 + 12;
    private const int NameSize = 24;

    public static RecordTable<NpcRecord> Parse(ReadOnlyMemory<byte> file) =>
        FixedRecordFile.Parse(file, RecordSize, "D6NPC.DAT", Decode);

    private static NpcRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6NPC.DAT record {id}");
        // Initializer assignments run top to bottom, so each read takes the next bytes: name 0–23,
        // Gold 24–27, then uint16s at 28, 30, 32 and 34; moving a line here shifts every later
        // field.
        return new NpcRecord
        {
            Id = id,
            RecordBytes = bytes,
            Name = reader.ReadFixedString(NameSize),
            Gold = reader.ReadUInt32(),
            InventoryTreasureA = reader.ReadUInt16(),
            PricePercent = reader.ReadUInt16(),
            Trader = reader.ReadUInt16(),
            InventoryTreasureB = reader.ReadUInt16(),
        };
    }
}

/// <summary>
/// One 36-byte record from D6NPC.DAT.
/// </summary>
public sealed record NpcRecord
{
    /// <summary>The record's zero-based index in its file.</summary>
    public required int Id { get; init; }

    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    /// <summary>The record's 24-byte fixed-size name.</summary>
    public required string Name { get; init; }

    /// <summary>uint32 @ 24.</summary>
    public required uint Gold { get; init; }

    /// <summary>uint16 @ 28.</summary>
    public required ushort InventoryTreasureA { get; init; }

    /// <summary>uint16 @ 30.</summary>
    public required ushort PricePercent { get; init; }

    /// <summary>uint16 @ 32.</summary>
    public required ushort Trader { get; init; }

    /// <summary>uint16 @ 34.</summary>
    public required ushort InventoryTreasureB { get; init; }
}
