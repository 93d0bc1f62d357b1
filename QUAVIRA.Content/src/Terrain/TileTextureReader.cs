using System.Buffers.Binary;

namespace QUAVIRA.Content.Terrain;

/// <summary>
/// Reads a tile texture file of <see cref="TileTexture.FileSize"/> bytes.
/// </summary>
public static class TileTextureReader
{
    /// <summary>Decodes one file.</summary>
    /// <param name="file">The whole file.</param>
    public static TileTexture Parse(ReadOnlyMemory<byte> file)
    {
        ByteReader reader = new(file, "tile texture");
        // Only an exact size is accepted. The indices are the first 16384 bytes, and the remaining
        // 5376 are not read.
        if (file.Length != TileTexture.FileSize)
        {
            throw reader.Fail($"size {file.Length}, expected {TileTexture.FileSize}");
        }

        return new TileTexture(reader.ReadBytes(TileTexture.Size * TileTexture.Size));
    }
}
