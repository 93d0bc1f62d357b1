/*
 * Parses an in-memory version-28 BSP file into a BspLevel. Read checks the version and slices the
 * fifteen lumps using the header's offset/length table. It then parses the entity lump's text into
 * entities, lights and doors. Each geometry lump is decoded as a flat array of fixed-size records
 * by ReadLump, which calls a per-record reader until the lump's bytes are used up.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace QUAVIRA.Content.Bsp;

/// <summary>The id BSP 'version 28'. A different version leaves every lump
/// layout below wrong, so it is rejected rather than read at random.</summary>
internal static class BspLevelReader
{
    private const int ExpectedVersion = 28;
    private const int LumpCount = 15;

    /// <summary>
    /// Positions of each lump in the header's offset/length table, in the order the pairs are read.
    /// </summary>
    private const int Entities = 0;
    private const int Planes = 1;
    private const int Vertices = 3;
    private const int Visibility = 4;
    private const int Nodes = 5;
    private const int TexInfo = 6;
    private const int Faces = 7;
    private const int Lighting = 8;
    private const int ClipNodes = 9;
    private const int Leafs = 10;
    private const int MarkSurfaces = 11;
    private const int Edges = 12;
    private const int SurfEdges = 13;
    private const int Models = 14;

    /// <summary>
    /// Bytes per record. Each must equal what the matching reader consumes, since ReadLump reads
    /// records back to back. For example, a plane is three floats, a float and an int, so 12 + 4 +
    /// 4 = 20 bytes. A leaf is 4 + 4 + 12 + 2 + 2 + 4 single bytes = 28 bytes.
    /// </summary>
    private const int PlaneSize = 20, VertexSize = 12, NodeSize = 24,
        TexInfoSize = 52, FaceSize = 20, ClipNodeSize = 8, LeafSize = 28,
        MarkSurfaceSize = 2, EdgeSize = 4, SurfEdgeSize = 4, ModelSize = 68,
        LightingSize = 2;

    public static BspLevel Read(ReadOnlyMemory<byte> file)
    {
        var header = new ByteReader(file, "BSP header");
        // The header opens with the version, then 15 offset/length pairs: 4 + 15 × 8 = 124 bytes.
        var version = header.ReadInt32();
        if (version != ExpectedVersion)
            throw header.Fail($"version {version}, expected {ExpectedVersion}");

        var lumps = new ReadOnlyMemory<byte>[LumpCount];
        for (var i = 0; i < LumpCount; i++)
        {
            var offset = header.ReadInt32();
            var length = header.ReadInt32();
            // The long cast stops the end from wrapping. Offset 2,000,000,000 with length
            // 500,000,000 would overflow to a negative int and pass the check, but as a long it
            // exceeds any file length.
            if (offset < 0 || length < 0 || (long)offset + length > file.Length)
                throw header.Fail(
                    $"lump {i} (offset {offset}, length {length}) lies outside the {file.Length}-byte file");
            // The slice shares the file's memory rather than copying it.
            lumps[i] = file.Slice(offset, length);
        }

        string entityText = ReadEntityText(lumps[Entities]);
        // Entities are parsed from the text before any geometry lump is decoded, and the raw text
        // is also kept on the level.
        var (entities, lights, doors) = BspEntityParser.Parse(entityText);

        return new BspLevel(
            version,
            entityText,
            entities,
            lights,
            doors,
            ReadLump(lumps, Planes, PlaneSize, ReadPlane),
            ReadLump(lumps, Vertices, VertexSize, ReadVector3),
            lumps[Visibility].ToArray(),
            ReadLump(lumps, Nodes, NodeSize, ReadNode),
            ReadLump(lumps, TexInfo, TexInfoSize, ReadTexInfo),
            ReadLump(lumps, Faces, FaceSize, ReadFace),
            ReadLump(lumps, Lighting, LightingSize, r => r.ReadUInt16()),
            ReadLump(lumps, ClipNodes, ClipNodeSize, ReadClipNode),
            ReadLump(lumps, Leafs, LeafSize, ReadLeaf),
            ReadLump(lumps, MarkSurfaces, MarkSurfaceSize, r => r.ReadUInt16()),
            ReadLump(lumps, Edges, EdgeSize, r => new BspEdge(r.ReadUInt16(), r.ReadUInt16())),
            ReadLump(lumps, SurfEdges, SurfEdgeSize, r => r.ReadInt32()),
            ReadLump(lumps, Models, ModelSize, ReadModel));
    }

    /// <summary>The entity lump is text padded with zeroes to a 4-byte
    /// boundary; everything from the first zero on is padding.</summary>
    private static string ReadEntityText(ReadOnlyMemory<byte> lump)
    {
        var span = lump.Span;
        // With no zero byte, the whole lump becomes text; a lump starting with zero gives an empty
        // string.
        var end = span.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end < 0 ? span : span[..end]);
    }

    private static T[] ReadLump<T>(
        ReadOnlyMemory<byte>[] lumps, int lump, int recordSize, Func<ByteReader, T> read)
    {
        var data = lumps[lump];
        // A length that is not a whole number of records is rejected. For planes, 200 bytes gives
        // 10 records, 205 bytes throws, and an empty lump gives an empty array.
        if (data.Length % recordSize != 0)
            throw new ContentFormatException(
                $"BSP: lump {lump} has {data.Length} bytes, not a multiple of {recordSize}");
        // One reader walks the whole lump, so each call to read resumes where the previous record
        // ended.
        var reader = new ByteReader(data, $"BSP lump {lump}");
        var result = new T[data.Length / recordSize];
        for (var i = 0; i < result.Length; i++)
            result[i] = read(reader);
        return result;
    }

    private static Vector3 ReadVector3(ByteReader r) =>
        new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>
    /// Six signed 16-bit values, 12 bytes; the first three fill the minimum corner.
    /// </summary>
    private static BspBox16 ReadBox16(ByteReader r)
    {
        var minX = r.ReadInt16();
        var minY = r.ReadInt16();
        var minZ = r.ReadInt16();
        return new BspBox16(minX, minY, minZ, r.ReadInt16(), r.ReadInt16(), r.ReadInt16());
    }

    private static BspPlane ReadPlane(ByteReader r) =>
        new(ReadVector3(r), r.ReadSingle(), r.ReadInt32());

    /// <summary>
    /// Node record: 4 + 2 + 2 + 12 + 2 + 2 = 24 bytes, read in constructor order.
    /// </summary>
    private static BspNode ReadNode(ByteReader r) => new(
        r.ReadInt32(), r.ReadInt16(), r.ReadInt16(), ReadBox16(r), r.ReadUInt16(), r.ReadUInt16());

    private static BspClipNode ReadClipNode(ByteReader r) =>
        new(r.ReadInt32(), r.ReadInt16(), r.ReadInt16());

    private static BspTexInfo ReadTexInfo(ByteReader r) => new(
        new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
        new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
        ReadVector3(r),
        r.ReadInt32(),
        r.ReadInt32());

    private static BspFace ReadFace(ByteReader r) => new(
        r.ReadInt16(),
        r.ReadInt16(),
        r.ReadInt32(),
        r.ReadInt16(),
        r.ReadInt16(),
        r.ReadBytes(4),
        r.ReadInt32());

    /// <summary>
    /// The contents cast keeps any 32-bit value, including ones BspContents does not name.
    /// </summary>
    private static BspLeaf ReadLeaf(ByteReader r) => new(
        (BspContents)r.ReadInt32(),
        r.ReadInt32(),
        ReadBox16(r),
        r.ReadUInt16(),
        r.ReadUInt16(),
        r.ReadByte(),
        r.ReadByte(),
        r.ReadByte(),
        r.ReadByte());

    /// <summary>
    /// Three vectors, four ints gathered into an array, then four more ints: 36 + 16 + 16 = 68
    /// bytes.
    /// </summary>
    private static BspModel ReadModel(ByteReader r) => new(
        ReadVector3(r),
        ReadVector3(r),
        ReadVector3(r),
        [r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()],
        r.ReadInt32(),
        r.ReadInt32(),
        r.ReadInt32(),
        r.ReadInt32());
}
