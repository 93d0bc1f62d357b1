/*
 * Parses a shade table, first checking that the file is exactly 16384 bytes so that reading all
 * 8192 entries stays within it.
 */
using QUAVIRA.Content;

namespace QUAVIRA.Content.Textures;

public static class ShadeTableReader
{
    public static ShadeTable Parse(ReadOnlyMemory<byte> file)
    {
        ByteReader reader = new(file, "P16");
        if (file.Length != ShadeTable.FileSize)
        {
            throw reader.Fail($"size {file.Length}, expected {ShadeTable.FileSize}");
        }

        return ShadeTable.Read(reader);
    }
}
