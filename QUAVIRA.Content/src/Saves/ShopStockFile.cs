using System.Buffers.Binary;

using QUAVIRA.Core.Items;

namespace QUAVIRA.Content.Saves;

/// <summary>
/// The shop-stock file — the 2048-byte list of shop entries with its
/// four-byte checksum.
/// </summary>
public static class ShopStockFile
{
    public const int ListBytes = 2048;
    public const int Length = 2052;

    const int EntryBytes = 8;

    /// <summary>
    /// The file's 2052 bytes — the lists and the checksum.
    /// </summary>
    public static byte[] Write(ShopList list)
    {
        byte[] bytes = new byte[Length];

        // 256 entries of 8 bytes each: id, pad and count, all little-endian. Each list array needs
        // at least 256 entries.
        for (int i = 0; i < ListBytes / EntryBytes; i++)
        {
            Span<byte> entry = bytes.AsSpan(EntryBytes * i);
            BinaryPrimitives.WriteInt16LittleEndian(entry, list.Ids[i]);
            BinaryPrimitives.WriteInt16LittleEndian(entry[2..], list.Pads[i]);
            BinaryPrimitives.WriteInt32LittleEndian(entry[4..], list.Counts[i]);
        }

        // The checksum covers only the 2048 list bytes and sits right after them.
        BinaryPrimitives.WriteUInt32LittleEndian(
            bytes.AsSpan(ListBytes),
            CheckSum(bytes.AsSpan(0, ListBytes)));

        return bytes;
    }

    /// <summary>
    /// Reads the file's 2052 bytes into the list.
    /// </summary>
    public static void Read(ReadOnlySpan<byte> file, ShopList list, string name)
    {
        // Longer input is accepted; bytes past 2052 are ignored.
        if (file.Length < Length)
            throw new InvalidDataException($"TOWNYARD: Error reading file {name}");

        // Checked before anything is copied, so a bad file leaves the list untouched.
        if (CheckSum(file[..ListBytes]) !=
            BinaryPrimitives.ReadUInt32LittleEndian(file[ListBytes..]))
        {
            throw new InvalidDataException($"TOWNYARD: Checksum Error in file {name}");
        }

        for (int i = 0; i < ListBytes / EntryBytes; i++)
        {
            ReadOnlySpan<byte> entry = file[(EntryBytes * i)..];
            list.Ids[i] = BinaryPrimitives.ReadInt16LittleEndian(entry);
            list.Pads[i] = BinaryPrimitives.ReadInt16LittleEndian(entry[2..]);
            list.Counts[i] = BinaryPrimitives.ReadInt32LittleEndian(entry[4..]);
        }
    }

    /// <summary>
    /// The file's arithmetic checksum over its bytes.
    /// </summary>
    public static uint CheckSum(ReadOnlySpan<byte> data)
    {
        uint length = (uint)data.Length;
        uint quads = length >> 2, remainder = length & 3;
        // For 2048 bytes the seed is 2048 + 512 + 0 = 2560.
        uint sum = length + quads + remainder;

        // The trailing bytes, counted from the end.
        for (uint k = 1; k <= remainder; k++)
            sum += data[(int)(length - k)];

        // The quads, alternating a shift left or right before the inversion.
        for (uint i = 0; i < quads; i++)
        {
            sum += BinaryPrimitives.ReadUInt32LittleEndian(data[(int)(4 * i)..]);
            // The uint arithmetic wraps, and each shift drops a bit.
            sum = (i & 1) != 0 ? sum >> 1 : sum << 1;
            sum = ~sum;
        }

        return sum;
    }
}
