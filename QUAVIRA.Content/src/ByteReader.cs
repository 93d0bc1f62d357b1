using System.Buffers.Binary;
using System.Text;

namespace QUAVIRA.Content;

/// <summary>
/// A little-endian reader over the bytes of one file, named after it so that every failure
/// says which file and where. A read or seek past the end fails with a
/// <see cref="ContentFormatException"/> instead of returning bytes that are not there.
/// </summary>
public sealed class ByteReader
{
    private readonly ReadOnlyMemory<byte> _bytes;
    private readonly string _name;

    public ByteReader(ReadOnlyMemory<byte> bytes, string name)
    {
        _bytes = bytes;
        _name = name;
    }

    /// <summary>The offset of the next byte to read.</summary>
    public int Position { get; private set; }

    /// <summary>The number of bytes in the whole file.</summary>
    public int Length => _bytes.Length;

    /// <summary>The bytes from the position to the end.</summary>
    public int Remaining => _bytes.Length - Position;

    /// <summary>Moves to an offset from the start; the end itself is a valid place.</summary>
    public void Seek(int offset)
    {
        if (offset < 0 || offset > _bytes.Length)
            throw Fail($"seek to {offset} outside the {_bytes.Length} bytes");
        Position = offset;
    }

    /// <summary>Moves forward over bytes that are not read.</summary>
    public void Skip(int count) => Seek(Position + count);

    /// <summary>The next bytes, without copying them; the reader moves past them.</summary>
    public ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || count > Remaining)
            throw Fail($"{count} bytes wanted, {Remaining} left");
        var taken = _bytes.Span.Slice(Position, count);
        Position += count;
        return taken;
    }

    public byte[] ReadBytes(int count) => Take(count).ToArray();

    public byte ReadByte() => Take(1)[0];

    public sbyte ReadSByte() => (sbyte)Take(1)[0];

    public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));

    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

    /// <summary>
    /// A text field of a fixed size: the text ends at the first zero byte, or takes the whole
    /// field when there is none. Latin-1 maps each byte to one char. The reader moves past the
    /// whole field.
    /// </summary>
    public string ReadFixedString(int size)
    {
        var field = Take(size);
        int nul = field.IndexOf((byte)0);
        return Encoding.Latin1.GetString(nul < 0 ? field : field[..nul]);
    }

    /// <summary>The exception for a fault at the current position, naming the file; the caller
    /// throws it.</summary>
    public ContentFormatException Fail(string message)
        => new($"{_name} at byte {Position}: {message}");
}
