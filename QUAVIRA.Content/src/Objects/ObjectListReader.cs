/*
 * Decodes an in-memory .BOL object list into ObjectList and ObjectRecord values. Parse checks the
 * header count against the file length and keeps the header's reserved bytes. It then calls
 * ReadRecord once per 64-byte slot, in file order. ReadRecord uses KindOf on the first byte to
 * choose the kind, reads the fields shared by all kinds and then the kind-specific ones, and keeps
 * any leftover bytes as Unparsed.
 */
using System.Buffers.Binary;
using System.Text;
using QUAVIRA.Core;

namespace QUAVIRA.Content.Objects;

/// <summary>
/// Reads the .BOL object list: a little-endian count (itself included) followed by that count minus one 64-byte records.
/// </summary>
public static class ObjectListReader
{
    private const int RecordSize = 64;
    private const int HeaderReservedBytes = 60;
    private const int NavLinkCount = 6;
    private const int NameBytes = 16;
    private const int MaxRecords = 1048576;

    public static ObjectList Parse(ReadOnlyMemory<byte> file)
    {
        ByteReader reader = new(file, "object list");
        int count = reader.ReadInt32();
        // The header fills the first 64-byte slot, so a count of 3 needs exactly 192 bytes and
        // yields two records; the long cast keeps the product from overflowing int.
        if (count < 1 || count > MaxRecords || file.Length != (long)count * RecordSize)
        {
            throw reader.Fail($"header count {count} does not match the size {file.Length}");
        }

        byte[] reserved = reader.ReadBytes(HeaderReservedBytes);
        ObjectRecord[] records = new ObjectRecord[count - 1];
        for (int i = 0; i < records.Length; i++)
        {
            // Tags start at 1 because slot 0 is the header, so each tag equals the record's slot
            // index in the file.
            records[i] = ReadRecord(reader, i + 1);
        }

        return new ObjectList(records, reserved);
    }

    private static ObjectRecord ReadRecord(ByteReader reader, int tag)
    {
        int start = reader.Position;
        byte code = reader.ReadByte();
        ObjectKind kind = KindOf(code);
        if (kind == ObjectKind.Deleted || kind == ObjectKind.Unrecognised)
        {
            // Deleted and unrecognised records keep only the code byte, and the other 63 bytes are
            // returned unread as Unparsed.
            return new ObjectRecord(tag, code, kind, "", 0, default, default, 0, 0, 0, 0, 0, "", [], reader.ReadBytes(RecordSize - 1));
        }

        string idText = Encoding.Latin1.GetString(reader.Take(3));
        // BSP placements get type 0 without their three characters being read as digits.
        int typeId = kind == ObjectKind.BspPlacement ? 0 : TypeIdOf(idText);
        Vec3 position = ReadVec3(reader);
        Vec3 rotation = ReadVec3(reader);
        uint staleWord28 = reader.ReadUInt32();
        byte parameter = reader.ReadByte();
        byte extra33 = reader.ReadByte();
        byte extra34 = reader.ReadByte();
        byte extra35 = reader.ReadByte();
        // Bytes 36 to 47 hold six 16-bit links for navigation points or a 12-byte variant block
        // for BSP placements; other kinds leave these bytes to the tail.
        ushort[] links = new ushort[kind == ObjectKind.NavPoint ? NavLinkCount : 0];
        for (int i = 0; i < links.Length; i++)
        {
            links[i] = reader.ReadUInt16();
        }

        byte[] variant = kind == ObjectKind.BspPlacement ? reader.ReadBytes(12) : [];
        string bspName = kind == ObjectKind.BspPlacement ? reader.ReadFixedString(NameBytes) : "";
        // Bytes left in the slot are 16 for a navigation point and 28 for other kinds. For a BSP
        // placement nothing is left once its 16-byte name at byte 48 is read, so its Unparsed
        // holds the variant block instead.
        int tail = start + RecordSize - reader.Position;
        byte[] unparsed = kind == ObjectKind.BspPlacement ? variant : reader.ReadBytes(tail);
        return new ObjectRecord(tag, code, kind, idText, typeId, position, rotation, staleWord28,
            parameter, extra33, extra34, extra35, bspName, links, unparsed);
    }

    private static ObjectKind KindOf(byte code)
    {
        return code switch
        {
            0x00 or 0x30 => ObjectKind.Deleted,
            0x50 => ObjectKind.Prop,
            0x4D => ObjectKind.Monster,
            0x49 => ObjectKind.Item,
            0x42 => ObjectKind.BspPlacement,
            0x46 => ObjectKind.Foliage,
            0x4E => ObjectKind.NavPoint,
            0x4C => ObjectKind.Light,
            _ => ObjectKind.Unrecognised,
        };
    }

    /// <summary>
    /// Reads three digit characters as a decimal number, so "042" gives 42.
    /// </summary>
    private static int TypeIdOf(string idText)
    {
        return 100 * (idText[0] - '0') + 10 * (idText[1] - '0') + (idText[2] - '0');
    }

    private static Vec3 ReadVec3(ByteReader reader)
    {
        return new Vec3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}

/// <summary>One record of a decoded .BOL object list.</summary>
public sealed record ObjectRecord(
    int Tag,
    byte KindCode,
    ObjectKind Kind,
    string IdText,
    int TypeId,
    Vec3 Position,
    Vec3 Rotation,
    uint StaleWord28,
    byte Parameter,
    byte Extra33,
    byte Extra34,
    byte Extra35,
    string BspName,
    IReadOnlyList<ushort> NavLinks,
    ReadOnlyMemory<byte> Unparsed);

/// <summary>A decoded .BOL object list: its records and the 60-byte header remainder.</summary>
public sealed record ObjectList(IReadOnlyList<ObjectRecord> Records, ReadOnlyMemory<byte> HeaderReserved);
