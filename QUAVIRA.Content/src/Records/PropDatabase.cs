/*
 * Reads D6PROP.DAT as fixed 56-byte records through FixedRecordFile.Parse, which is given Decode
 * to build each PropRecord. Decode reads the name, model, type, icon and three flag bytes in
 * sequence, then seeks to offsets 36 and 52, leaving bytes 35, 50 and 51 unread. It keeps the
 * record's bytes next to the decoded fields.
 */
using System.Diagnostics.CodeAnalysis;

namespace QUAVIRA.Content.Records;

public static class PropDatabase
{
    /// <summary>
    /// 56 bytes a record; the last field, the int32 sound radius at offset 52, ends exactly at byte
    /// 56.
    /// </summary>
    private const int RecordSize = 48 + 8;
    private const int NameSize = 24;

    public static RecordTable<PropRecord> Parse(ReadOnlyMemory<byte> file) =>
        FixedRecordFile.Parse(file, RecordSize, "D6PROP.DAT", Decode);

    private static PropRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6PROP.DAT record {id}");
        string name = reader.ReadFixedString(NameSize);
        int model = reader.ReadInt32();

        short objectType = reader.ReadInt16();
        short dragIcon = reader.ReadInt16();
        // Bytes 32, 33 and 34; only the first is cast to PropFlags, and an enum cast keeps any
        // byte value, even one with no named member.
        var flags = (PropFlags)reader.ReadByte();
        byte flags2 = reader.ReadByte();
        byte flags3 = reader.ReadByte();
        // Skips byte 35 so Scale is read at 36; without this every later field would be off by
        // one.
        reader.Seek(36);
        float scale = reader.ReadSingle();
        float mass = reader.ReadSingle();
        short brokenProp = reader.ReadInt16();
        short smashEffect = reader.ReadInt16();
        short sound = reader.ReadInt16();

        // Sound ends at byte 50; this skips bytes 50 and 51 so SoundRadius comes from bytes 52–55.
        reader.Seek(52);
        int soundRadius = reader.ReadInt32();

        return new PropRecord
        {
            Id = id,
            RecordBytes = bytes,
            Name = name,
            Model = model,
            ObjectType = objectType,
            DragIcon = dragIcon,
            Flags = flags,
            Flags2 = flags2,
            Flags3 = flags3,
            Scale = scale,
            Mass = mass,
            BrokenProp = brokenProp,
            SmashEffect = smashEffect,
            Sound = sound,
            SoundRadius = soundRadius,
        };
    }
}

/// <summary>
/// One 56-byte record from D6PROP.DAT.
/// </summary>
public sealed record PropRecord
{
    /// <summary>The record's zero-based index in its file.</summary>
    public required int Id { get; init; }

    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    /// <summary>The record's 24-byte fixed-size name.</summary>
    public required string Name { get; init; }

    /// <summary>int32 @ 24.</summary>
    public required int Model { get; init; }

    /// <summary>int16 @ 28.</summary>
    public required short ObjectType { get; init; }

    /// <summary>
    /// int16 @ 30.
    /// </summary>
    public required short DragIcon { get; init; }

    /// <summary>
    /// Byte @ 32, cast to PropFlags.
    /// </summary>
    public required PropFlags Flags { get; init; }

    /// <summary>Byte @ 33.</summary>
    public required byte Flags2 { get; init; }

    /// <summary>Byte @ 34.</summary>
    public required byte Flags3 { get; init; }

    /// <summary>
    /// float32 @ 36.
    /// </summary>
    public required float Scale { get; init; }

    /// <summary>
    /// float32 @ 40.
    /// </summary>
    public required float Mass { get; init; }

    /// <summary>Raw IEEE 754 bits of <see cref="Mass"/>.</summary>
    public uint MassBits => BitConverter.SingleToUInt32Bits(Mass);

    /// <summary>int16 @ 44.</summary>
    public required short BrokenProp { get; init; }

    /// <summary>int16 @ 46.</summary>
    public required short SmashEffect { get; init; }

    /// <summary>int16 @ 48.</summary>
    public required short Sound { get; init; }

    /// <summary>
    /// int32 @ 52, the record's last four bytes.
    /// </summary>
    public required int SoundRadius { get; init; }
}
