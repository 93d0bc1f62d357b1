/*
 * Parses a sky picture: three 32-bit header fields, a full 2048-entry colour table, then one
 * 16-bit index per pixel. The file length must match exactly.
 */
using QUAVIRA.Content;

namespace QUAVIRA.Content.Textures;

public static class SkyDropReader
{
    private const int HeaderSize = 12;

    public static SkyDrop Parse(ReadOnlyMemory<byte> file)
    {
        ByteReader reader = new(file, "M2K");
        int width = reader.ReadInt32();
        int height = reader.ReadInt32();
        int coloursUsed = reader.ReadInt32();
        // For 2 x 3 the file must be 12 + 4096 + 12 = 4120 bytes; the colour count is kept but not
        // checked.
        if (width <= 0 || height <= 0 || file.Length != HeaderSize + ((2 * SkyDrop.TableSize) + (2L * width * height)))
        {
            throw reader.Fail($"size {file.Length} does not fit {width} x {height}");
        }

        ushort[] rgb565 = new ushort[SkyDrop.TableSize], indices;
        for (int i = 0; i < rgb565.Length; i++)
        {
            rgb565[i] = reader.ReadUInt16();
        }

        indices = new ushort[width * height];
        for (int i = 0; i < indices.Length; i++)
        {
            indices[i] = reader.ReadUInt16();
        }

        return new SkyDrop(width, height, coloursUsed, rgb565, indices);
    }
}
