/*
 * Holds one journal file's header in memory and converts it to and from its byte form: a position
 * int, then a first and a last offset per key, 8 bytes per key. The arrays start as zeros, so
 * Clear or Read must run before they mean anything.
 */
using System.Buffers.Binary;

namespace QUAVIRA.Content.Journal;

/// <summary>One open journal file's header: the write position, then 192 (first, last)
/// message-offset entries.</summary>
public sealed class JournalHeader
{
    public int WritePosition { get; set; }

    /// <summary>First message's offset per key, -1 = none.</summary>
    public int[] First { get; } = new int[JournalState.KeyCount];

    public int[] Last { get; } = new int[JournalState.KeyCount];

    /// <summary>Resets to an empty header: position 0 and no entries.</summary>
    public void Clear()
    {
        WritePosition = 0;
        Array.Fill(First, -1);
        Array.Fill(Last, -1);
    }

    public byte[] Bytes()
    {
        // HeaderBytes is 4 + 192 * 8 = 1540; key k's pair sits at bytes 4 + 8k and 8 + 8k, so key
        // 1 uses bytes 12 through 19.
        var bytes = new byte[JournalState.HeaderBytes];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, WritePosition);
        for (var k = 0; k < JournalState.KeyCount; k++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4 + 8 * k), First[k]);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8 + 8 * k), Last[k]);
        }
        return bytes;
    }

    public void Read(ReadOnlySpan<byte> file)
    {
        // Because it starts from the current header's own bytes, a file shorter than 1540 bytes
        // leaves the current values in place for whatever part it doesn't cover.
        var bytes = Bytes();
        file[..Math.Min(file.Length, bytes.Length)].CopyTo(bytes);
        WritePosition = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        for (var k = 0; k < JournalState.KeyCount; k++)
        {
            First[k] = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4 + 8 * k));
            Last[k] = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8 + 8 * k));
        }
    }
}
