using System.Numerics;
using QUAVIRA.Content.Records;

namespace QUAVIRA.Content.Triggers;

/// <summary>
/// One decoded 40-byte bound area: a box that fires its trigger when the actors it watches are
/// inside. The box is in the coordinates of its BSP, or of the world when Bsp is -1.
/// </summary>
public sealed record BoundAreaRecord
{
    public required int Id { get; init; }

    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    public required short State { get; init; }
    public required short Trigger { get; init; }
    public required byte Enabled { get; init; }

    /// <summary>The actors already inside, one bit each, so an area fires once per crossing.</summary>
    public required byte HandledMask { get; init; }
    public required byte OneShot { get; init; }
    public required BoundAreaActors Actors { get; init; }
    public required Vector3 Min { get; init; }
    public required Vector3 Max { get; init; }

    /// <summary>The BSP the box is placed by; -1 for none.</summary>
    public required int Bsp { get; init; }

    /// <summary>The one object a <see cref="BoundAreaActors.SingleObject"/> area watches.</summary>
    public required int ObjectId { get; init; }
}

/// <summary>
/// Decodes D6BOUN.DAT: the run-time fields first, in the order the save keeps them, then the box
/// and the BSP and object it is bound to.
/// </summary>
public static class BoundAreaTable
{
    private const int RecordSize = 40;

    public static RecordTable<BoundAreaRecord> Parse(ReadOnlyMemory<byte> file)
        => FixedRecordFile.Parse(file, RecordSize, "D6BOUN.DAT", Decode);

    private static BoundAreaRecord Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6BOUN.DAT record {id}");

        // Int16s at 0 and 2, four bytes at 4–7, two boxes' corners as six floats at 8–31, then
        // Int32s at 32 and 36: all 40 bytes with no gap.
        short state = reader.ReadInt16();
        short trigger = reader.ReadInt16();
        byte enabled = reader.ReadByte();
        byte handledMask = reader.ReadByte();
        byte oneShot = reader.ReadByte();
        // The cast does no validation, so a byte past 5 stays an unnamed BoundAreaActors.
        var actors = (BoundAreaActors)reader.ReadByte();
        var min = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        var max = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

        return new BoundAreaRecord
        {
            Id = id,
            RecordBytes = bytes,
            State = state,
            Trigger = trigger,
            Enabled = enabled,
            HandledMask = handledMask,
            OneShot = oneShot,
            Actors = actors,
            Min = min,
            Max = max,
            Bsp = reader.ReadInt32(),
            ObjectId = reader.ReadInt32(),
        };
    }
}
