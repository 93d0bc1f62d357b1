using System.Buffers.Binary;

namespace QUAVIRA.Content.Terrain;

/// <summary>
/// One terrain tile texture: a 128x128 image of palette indices, the pixel at
/// x, y at <c>y * 128 + x</c>. The texture is the start of a file of
/// <see cref="FileSize"/> bytes.
/// </summary>
/// <param name="Indices">The 16384 palette indices.</param>
public sealed record TileTexture(ReadOnlyMemory<byte> Indices)
{
    /// <summary>The texture's side in pixels.</summary>
    public const int Size = 128;

    /// <summary>The file's full stored size.</summary>
    public const int FileSize = 21760;
}
