using System.Text;

namespace QUAVIRA.Content.Terrain;

/// <summary>
/// Reads a terrain map file: a header block, a block holding the name table,
/// then one fixed-size record per tile. A tile record's last byte must be zero.
/// </summary>
public static class TerrainMapReader
{
    /// <summary>The file's block size; the name table starts at block one.</summary>
    public const int BlockSize = 4096;

    /// <summary>The names in the name table.</summary>
    public const int NameCount = 1024;

    /// <summary>The bytes of one tile record.</summary>
    public const int TileSize = 16;

    private const int AcreSize = 32;
    private const byte WallTypeMask = 127;
    private const string Kind = "terrain map";

    /// <summary>Decodes one map.</summary>
    /// <param name="file">The whole file.</param>
    public static TerrainMap Parse(ReadOnlyMemory<byte> file)
    {
        ByteReader reader = new(file, Kind);
        // This length check comes first so that the two size reads and the name-table reads stay
        // inside the file.
        if (file.Length < 2 * BlockSize)
        {
            throw reader.Fail("shorter than the header and the name table");
        }

        int width = reader.ReadInt32();
        int height = reader.ReadInt32();
        // Both sides must be positive multiples of 32. For example, 64 x 96 passes and 64 x 100
        // fails.
        if (width <= 0 || height <= 0 || width % AcreSize != 0 || height % AcreSize != 0)
        {
            throw reader.Fail($"{width} x {height} tiles does not conform to the 32-tile acre");
        }

        // Long arithmetic keeps width * height * 16 from overflowing. For example, 64 x 64 tiles
        // needs 8192 + 65536 = 73728 bytes.
        long expected = (2L * BlockSize) + ((long)width * height * TileSize);
        if (file.Length != expected)
        {
            throw reader.Fail($"size {file.Length} does not match {width} x {height} tiles ({expected})");
        }

        // The header keeps the block's bytes after the two sizes, which is 4088 bytes.
        ReadOnlyMemory<byte> header = file[8..BlockSize];
        reader.Seek(BlockSize);
        string[] names = new string[NameCount];
        for (int i = 0; i < NameCount; i++)
        {
            // Each name is 4 Latin-1 bytes, so 1024 names fill exactly the second block.
            names[i] = Encoding.Latin1.GetString(reader.Take(4));
        }

        TerrainTile[] tiles = new TerrainTile[width * height];
        for (int i = 0; i < tiles.Length; i++)
        {
            tiles[i] = ReadTile(reader);
        }

        return new TerrainMap(width, height, header, names, tiles);
    }

    /// <summary>
    /// The fields add up to 2+2+3+3+2+1+1+1+1 = 16 bytes, which is TileSize.
    /// </summary>
    private static TerrainTile ReadTile(ByteReader reader)
    {
        ushort textureIndex = reader.ReadUInt16();
        short height = reader.ReadInt16();
        TriangleLight light1 = new(reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
        TriangleLight light2 = new(reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
        short wallHeight = reader.ReadInt16();
        byte wallFlags = reader.ReadByte();
        byte waterKind = reader.ReadByte();
        byte wallTypeBits = reader.ReadByte();
        if (reader.ReadByte() != 0)
        {
            throw reader.Fail("a tile record's last byte is not 0");
        }

        // The wall type's top bit is dropped, so the type is always 0..127.
        return new TerrainTile(textureIndex, height, light1, light2, wallHeight, wallFlags, waterKind, (byte)(wallTypeBits & WallTypeMask));
    }
}
