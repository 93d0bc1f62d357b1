using System.Runtime.CompilerServices;

namespace QUAVIRA.Content.Records;

/// <summary>
/// One of the 16 fixed sound slots in a <see cref="MonsterSoundRecord"/>.
/// </summary>
/// <param name="Count">The slot's first byte: how many of its sounds are in use.</param>
/// <param name="Reserved">The slot's second byte.</param>
/// <param name="RuntimeTimer">The slot's int16 following its two bytes.</param>
/// <param name="Sounds">Exactly 3 sound ids for this slot.</param>
public sealed record MonsterSoundSlot(byte Count, byte Reserved, short RuntimeTimer, IReadOnlyList<short> Sounds);

public static class MonsterSoundDatabase
{
    /// <summary>
    /// Each record is a 4-byte model number, a 20-byte label and 16 slots of 10 bytes (two bytes,
    /// an int16 and three int16 sound ids): 4 + 20 + 160 = 184.
    /// </summary>
    private const int RecordSize = 4 + 20 + (16 * 10);
    private const int LabelSize = 20;
    private const int SlotCount = 16;
    private const int SoundsPerSlot = 3;

    public static RecordTable<MonsterSoundRecord> Parse(ReadOnlyMemory<byte> file) =>
        FixedRecordFile.Parse(file, RecordSize, "D6MONSND.DAT", Decode);

    private static MonsterSoundRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6MONSND.DAT record {id}");
        uint modelNumber = reader.ReadUInt32();
        string label = reader.ReadFixedString(LabelSize);

        var slots = new MonsterSoundSlot[SlotCount];
        for (var slot = 0; slot < slots.Length; slot++)
            slots[slot] = new MonsterSoundSlot(reader.ReadByte(), reader.ReadByte(), reader.ReadInt16(), FixedRecordFile.ReadInt16s(reader, SoundsPerSlot));

        return new MonsterSoundRecord
        {
            Id = id,
            RecordBytes = bytes,
            ModelNumber = modelNumber,
            Label = label,
            Slots = slots,
        };
    }
}

/// <summary>
/// One 184-byte record from D6MONSND.DAT: a model number, a label and 16 sound slots.
/// </summary>
public sealed record MonsterSoundRecord
{
    /// <summary>The record's zero-based index in its file.</summary>
    public required int Id { get; init; }

    /// <summary>
    /// The record's raw 184 bytes as handed to Decode.
    /// </summary>
    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    /// <summary>The uint32 at the start of the record.</summary>
    public required uint ModelNumber { get; init; }

    /// <summary>The record's 20-byte fixed-size label.</summary>
    public required string Label { get; init; }

    /// <summary>Exactly 16 slots, in file order.</summary>
    public required IReadOnlyList<MonsterSoundSlot> Slots { get; init; }
}
