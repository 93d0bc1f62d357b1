/*
 * Turns D6SPEC.DAT into a table of immutable SpecialRecord values, one for each 28-byte record.
 * Parse gives FixedRecordFile.Parse the file, the record size, the file name and Decode. Decode
 * takes a record id and that record's bytes, and reads the fields in stored order through a
 * ByteReader labelled with the file name and id.
 */
using QUAVIRA.Content.Records;

namespace QUAVIRA.Content.Triggers;

public sealed record SpecialRecord
{
    public required int Id { get; init; }

    /// <summary>
    /// Keeps the record's bytes next to the decoded fields, so the skipped bytes can still be read.
    /// </summary>
    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    public required short State { get; init; }
    public required short Reserved02 { get; init; }
    public required short Trigger { get; init; }
    public required SpecialCondition Condition { get; init; }
    public required byte Enabled { get; init; }
    public required byte Reserved08 { get; init; }
    public required byte OneShot { get; init; }
    public required IReadOnlyList<int> Arguments { get; init; }
}

public static class SpecialTable
{
    private const int RecordSize = 28;
    private const int ArgumentCount = 4;

    public static RecordTable<SpecialRecord> Parse(ReadOnlyMemory<byte> file)
    {
        return FixedRecordFile.Parse(file, RecordSize, "D6SPEC.DAT", Decode);
    }

    private static SpecialRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6SPEC.DAT record {id}");

        short state = reader.ReadInt16();
        short reserved02 = reader.ReadInt16();
        short trigger = reader.ReadInt16();
        // Casting a byte to an enum does no range check, so a value with no named SpecialCondition
        // member is kept unchanged.
        var condition = (SpecialCondition)reader.ReadByte();
        byte enabled = reader.ReadByte();
        byte reserved08 = reader.ReadByte();
        byte oneShot = reader.ReadByte();
        // Ten bytes have been read so far. Seeking to 12 skips bytes 10 and 11, and the four
        // 4-byte arguments then end at 12 + 4 × 4 = 28, the record size.
        reader.Seek(12);

        return new SpecialRecord
        {
            Id = id,
            RecordBytes = bytes,
            State = state,
            Reserved02 = reserved02,
            Trigger = trigger,
            Condition = condition,
            Enabled = enabled,
            Reserved08 = reserved08,
            OneShot = oneShot,
            Arguments = FixedRecordFile.ReadInt32s(reader, ArgumentCount),
        };
    }
}
