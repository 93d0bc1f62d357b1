/*
 * Turns D6SWIT.DAT into a table of immutable SwitchRecord values, one for each 20-byte record.
 * Parse gives FixedRecordFile.Parse the file, the record size, the file name and Decode as the
 * per-record callback. Decode reads every field in stored order through a ByteReader labelled with
 * the file name and record id, then builds the record.
 */
using QUAVIRA.Content.Records;

namespace QUAVIRA.Content.Triggers;

public sealed record SwitchRecord
{
    public required int Id { get; init; }

    /// <summary>
    /// Keeps the undecoded slice next to the parsed fields, so flag bytes can be looked at again at
    /// the bit level.
    /// </summary>
    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    public required int ObjectId { get; init; }
    public required int LinkedSwitch { get; init; }
    public required short Target { get; init; }
    public required short Sound { get; init; }
    public required short KeyItem { get; init; }
    public required bool IsBspEntity { get; init; }
    public required byte Flags { get; init; }
    public required bool Enabled { get; init; }
    public required bool On { get; init; }
    public required bool OneShot { get; init; }
    public required byte UnlockedRuntime { get; init; }
}

public static class SwitchTable
{
    /// <summary>
    /// Decode reads 4 + 4 + 2 + 2 + 2 + 6 × 1 = 20 bytes, which is every byte of a record, so no
    /// seek is needed. A layout change must keep this sum equal to RecordSize.
    /// </summary>
    private const int RecordSize = 20;

    public static RecordTable<SwitchRecord> Parse(ReadOnlyMemory<byte> file)
    {
        return FixedRecordFile.Parse(file, RecordSize, "D6SWIT.DAT", Decode);
    }

    private static SwitchRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6SWIT.DAT record {id}");

        int objectId = reader.ReadInt32();
        int linkedSwitch = reader.ReadInt32();
        short target = reader.ReadInt16();
        short sound = reader.ReadInt16();
        short keyItem = reader.ReadInt16();
        // Each flag byte becomes a bool by comparing it with zero, so any nonzero value, not only
        // 1, reads as true. Flags and UnlockedRuntime stay as raw bytes.
        bool isBspEntity = reader.ReadByte() != 0;
        byte flags = reader.ReadByte();
        bool enabled = reader.ReadByte() != 0;
        bool on = reader.ReadByte() != 0;
        bool oneShot = reader.ReadByte() != 0;
        byte unlockedRuntime = reader.ReadByte();

        return new SwitchRecord
        {
            Id = id,
            RecordBytes = bytes,
            ObjectId = objectId,
            LinkedSwitch = linkedSwitch,
            Target = target,
            Sound = sound,
            KeyItem = keyItem,
            IsBspEntity = isBspEntity,
            Flags = flags,
            Enabled = enabled,
            On = on,
            OneShot = oneShot,
            UnlockedRuntime = unlockedRuntime,
        };
    }
}
