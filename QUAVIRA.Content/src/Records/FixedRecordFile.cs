/*
 * Parses files made of equal-size records. The first record-size slot begins with a 4-byte record
 * count, and record n starts at byte n times the record size. The other helpers read runs of
 * values from a ByteReader's current position and advance it.
 */
namespace QUAVIRA.Content.Records;

internal static class FixedRecordFile
{
    internal static RecordTable<T> Parse<T>(
        ReadOnlyMemory<byte> file, int recordSize, string what,
        Func<int, ReadOnlyMemory<byte>, T> decode)
    {
        var reader = new ByteReader(file, what);
        if (file.Length < sizeof(int))
            throw reader.Fail("shorter than the 4-byte record count");

        int count = reader.ReadInt32();
        if (count < 0)
            throw reader.Fail($"negative record count {count}");

        // A lone 4-byte count of zero is accepted as an empty table whose header is the whole
        // file.
        if (count == 0 && file.Length == sizeof(int))
            return new RecordTable<T>(file, Array.Empty<T>());

        // For 3 records of 284 bytes, the file must be exactly 1136 bytes.
        long expected = (long)(count + 1) * recordSize;
        if (file.Length != expected)
            throw reader.Fail(
                $"size {file.Length} does not match {count} records of {recordSize} bytes plus a header ({expected})");

        var records = new T[count];
        // Ids start at 1, so each decoder gets the record's own id, and slot 0 stays the header.
        for (int id = 1; id <= count; id++)
            records[id - 1] = decode(id, file.Slice(id * recordSize, recordSize));

        return new RecordTable<T>(file.Slice(0, recordSize), records);
    }

    internal static short[] ReadInt16s(ByteReader reader, int count)
    {
        var array = new short[count];
        for (int n = 0; n < count; n++)
            array[n] = reader.ReadInt16();
        return array;
    }

    internal static int[] ReadInt32s(ByteReader reader, int count)
    {
        var array = new int[count];
        for (int n = 0; n < count; n++)
            array[n] = reader.ReadInt32();
        return array;
    }

    internal static DiceRoll ReadDice(ByteReader reader) =>
        new(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
}
