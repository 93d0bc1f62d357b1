using QUAVIRA.Content.Records;

namespace QUAVIRA.Content.Triggers;

/// <summary>
/// One trigger (`TriggerTable[NR_trigger]`). A trigger carries an event name that scripts
/// fire with on_trigger_event; the engine toggles its state and sets its parameters from
/// script, and reports its LastState back.
/// </summary>
public sealed record TriggerRecord
{
    public required int Id { get; init; }
    /// <summary>
    /// The whole 184-byte record, including the bytes between the decoded fields.
    /// </summary>
    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    /// <summary>The event name scripts name (`EventName[40]`).</summary>
    public required string EventName { get; init; }

    /// <summary>0 (off) or 1 (on), set from script or toggled.</summary>
    public required short State { get; init; }
    public required byte Enabled { get; init; }

    /// <summary>The state the trigger evaluated in its last cycle.</summary>
    public required byte LastState { get; init; }
    public required byte OneShot { get; init; }

    /// <summary>0 (on_off), 1 (always), 2 (new).</summary>
    public required TriggerMode Mode { get; init; }

    /// <summary>30 parameters scripts set and get.</summary>
    public required IReadOnlyList<int> Parameters { get; init; }
}

/// <summary>
/// Decodes D6TRIG.DAT: 184-byte `TriggerType` records.
/// </summary>
public static class TriggerTable
{
    private const int RecordSize = 184;
    private const int EventNameSize = 40;
    private const int ParameterCount = 30;

    public static RecordTable<TriggerRecord> Parse(ReadOnlyMemory<byte> file)
        => FixedRecordFile.Parse(file, RecordSize, "D6TRIG.DAT", Decode);

    private static TriggerRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6TRIG.DAT record {id}");
        var eventName = reader.ReadFixedString(EventNameSize);   // char EventName[40] at 0
        // Bytes 40–45 are passed over. State is a 16-bit value at 46, followed by Enabled,
        // LastState and OneShot at 48–50, a skipped byte at 51, and Mode at 52.
        reader.Seek(46);
        var state = reader.ReadInt16();
        var enabled = reader.ReadByte();
        var lastState = reader.ReadByte();
        var oneShot = reader.ReadByte();
        reader.Skip(1);
        // The byte is cast without a range check, so a value past 2 stays an unnamed TriggerMode.
        var mode = (TriggerMode)reader.ReadByte();
        // Parameters start at 56. Thirty four-byte values end at 176, which leaves the last 8
        // bytes of the record unread.
        reader.Seek(56);

        return new TriggerRecord
        {
            Id = id,
            RecordBytes = bytes,
            EventName = eventName,
            State = state,
            Enabled = enabled,
            LastState = lastState,
            OneShot = oneShot,
            Mode = mode,
            Parameters = FixedRecordFile.ReadInt32s(reader, ParameterCount)
        };
    }
}
