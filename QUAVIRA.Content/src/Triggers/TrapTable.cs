/*
 * Turns D6TRAP.DAT into a table of immutable TrapRecord values, one for each 36-byte record. Parse
 * gives FixedRecordFile.Parse the file, the record size, the file name and Decode. Decode reads
 * the fields through a ByteReader labelled with the file name and record id. It seeks past a gap
 * partway through and does not read the end of the record.
 */
using QUAVIRA.Content.Records;

namespace QUAVIRA.Content.Triggers;

public sealed record TrapRecord
{
    public required int Id { get; init; }

    /// <summary>
    /// Keeps the whole 36-byte slice, so the skipped gap and the last four bytes can still be read.
    /// </summary>
    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    public required int ObjectId { get; init; }
    public required uint AllowedTrapTypes { get; init; }
    public required int ArmedTrapType { get; init; }
    public required short LockState { get; init; }
    public required short Treasure { get; init; }
    public required short Difficulty { get; init; }
    public required short AttemptsRuntime { get; init; }
    public required byte Power { get; init; }
    public required byte NoRandomSuccess { get; init; }
    public required byte ResetPercent { get; init; }
    public required byte MonsterPercent { get; init; }
    public required short MonsterRecord { get; init; }
}

public static class TrapTable
{
    /// <summary>
    /// Decode reads only 32 of these bytes, at offsets 0 to 21 and 28 to 31, so bytes 22 to 27 and
    /// 32 to 35 are present only in RecordBytes.
    /// </summary>
    private const int RecordSize = 36;

    public static RecordTable<TrapRecord> Parse(ReadOnlyMemory<byte> file)
    {
        return FixedRecordFile.Parse(file, RecordSize, "D6TRAP.DAT", Decode);
    }

    private static TrapRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6TRAP.DAT record {id}");

        int objectId = reader.ReadInt32();
        // Read as an unsigned 32-bit value, unlike the signed 32-bit fields on either side of it.
        uint allowedTrapTypes = reader.ReadUInt32();
        int armedTrapType = reader.ReadInt32();
        short lockState = reader.ReadInt16();
        short treasure = reader.ReadInt16();
        short difficulty = reader.ReadInt16();
        short attemptsRuntime = reader.ReadInt16();
        byte power = reader.ReadByte();
        byte noRandomSuccess = reader.ReadByte();
        // 4 + 4 + 4 + 2 × 4 + 1 + 1 = 22 bytes have been read so far. Seeking to 28 skips bytes 22
        // to 27, so the last three fields sit at offsets 28, 29 and 30 to 31.
        reader.Seek(28);
        byte resetPercent = reader.ReadByte();
        byte monsterPercent = reader.ReadByte();
        short monsterRecord = reader.ReadInt16();

        return new TrapRecord
        {
            Id = id,
            RecordBytes = bytes,
            ObjectId = objectId,
            AllowedTrapTypes = allowedTrapTypes,
            ArmedTrapType = armedTrapType,
            LockState = lockState,
            Treasure = treasure,
            Difficulty = difficulty,
            AttemptsRuntime = attemptsRuntime,
            Power = power,
            NoRandomSuccess = noRandomSuccess,
            ResetPercent = resetPercent,
            MonsterPercent = monsterPercent,
            MonsterRecord = monsterRecord,
        };
    }
}
