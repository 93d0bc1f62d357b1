using System.Buffers.Binary;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Content.Saves;
/// <summary>
/// The game-flag file: eight bytes, the warship stage then the unique-item bits in a word.
/// </summary>
public static class GuildFile
{
    /// <summary>Reads the file into the flags; missing bytes read as zero.</summary>
    public static void Read(ReadOnlySpan<byte> input, GuildFlags flags)
    {
        Span<byte> bytes = stackalloc byte[8];
        // Zeroing makes input shorter than eight bytes read its missing tail as zero, so a
        // five-byte file gives Unique only its low byte; bytes past eight are ignored.
        bytes.Clear();
        input[..int.Min(input.Length, bytes.Length)].CopyTo(bytes);
        flags.Warship = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        flags.Unique = BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]);
    }

    /// <summary>The flags in their full eight bytes.</summary>
    public static byte[] Write(GuildFlags flags)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, flags.Warship);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), flags.Unique);
        return bytes;
    }
}
