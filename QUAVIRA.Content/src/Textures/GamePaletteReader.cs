/*
 * Splits a palette file of exactly 8960 bytes into its 768 bytes of base colours and the 8192-byte
 * shade lookup that follows, failing on any other length.
 */
using QUAVIRA.Content;

namespace QUAVIRA.Content.Textures;

public static class GamePaletteReader
{
    private const int BaseColorBytes = 256 * 3;

    public static GamePalette Parse(ReadOnlyMemory<byte> file)
    {
        ByteReader reader = new(file, "PAL");
        if (file.Length != GamePalette.FileSize)
        {
            throw reader.Fail($"size {file.Length}, expected {GamePalette.FileSize}");
        }

        byte[] baseColors = reader.ReadBytes(BaseColorBytes);
        byte[] shadeLookup = reader.ReadBytes(256 * 32);
        return new GamePalette(baseColors, shadeLookup);
    }
}
