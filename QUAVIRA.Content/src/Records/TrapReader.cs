/*
 * Reads D6TRAP into Trap objects: a little-endian count in the first four bytes, then fixed
 * 36-byte records, each decoded by Record at its own field offsets.
 */
using System.Buffers.Binary;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Content.Records;

/// <summary>D6TRAP: the traps.</summary>
public static class TrapReader
{
    /// <summary>The size of one trap record in bytes.</summary>
    public const int RecordSize = 36;

    /// <summary>The most traps a file may hold.</summary>
    public const int Most = 255;

    public static IReadOnlyList<Trap> Read(ReadOnlySpan<byte> file)
    {
        int count = BinaryPrimitives.ReadInt32LittleEndian(file);
        // The count's header takes a whole record slot, so record i starts at 36*(i+1); a count of
        // 2 needs at least 108 bytes, with the traps at 36 and 72.
        if (count < 0 || count > Most || file.Length < RecordSize * (count + 1))
            throw new InvalidDataException(
                $"D6TRAP: {count} records in {file.Length} bytes");
        var traps = new Trap[count];
        for (int i = 0; i < count; i++)
            traps[i] = Record(file.Slice(RecordSize * (i + 1), RecordSize));
        return traps;
    }

    private static Trap Record(ReadOnlySpan<byte> r)
    {
        var trap = new Trap
        {
            ObjectId = BinaryPrimitives.ReadInt32LittleEndian(r),
            Kinds = BinaryPrimitives.ReadInt32LittleEndian(r[4..]),
            Kind = BinaryPrimitives.ReadInt32LittleEndian(r[8..]),
            State = BinaryPrimitives.ReadInt16LittleEndian(r[12..]),
            TreasureRecord = BinaryPrimitives.ReadInt16LittleEndian(r[14..]),
            Inspected = BinaryPrimitives.ReadInt16LittleEndian(r[16..]),
            SetOffs = BinaryPrimitives.ReadInt16LittleEndian(r[18..]),
            Level = r[20],
            NeverSprings = r[21],
            AbsentChance = r[28],
            MonsterChance = r[29],
            MonsterType = BinaryPrimitives.ReadInt16LittleEndian(r[30..]),
            MonsterKind = BinaryPrimitives.ReadInt32LittleEndian(r[32..]),
        };
        // Ratings is filled from offset 22 with as many bytes as the array the new Trap already
        // holds, so this must run after the initializer.
        r.Slice(22, trap.Ratings.Length).CopyTo(trap.Ratings);
        return trap;
    }
}
