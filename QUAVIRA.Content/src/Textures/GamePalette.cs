using QUAVIRA.Content;

namespace QUAVIRA.Content.Textures;

/// <summary>The game palette: 256 RGB base colours, then a 32 x 256 shade lookup. No header.</summary>
public sealed record GamePalette(ReadOnlyMemory<byte> BaseColors, ReadOnlyMemory<byte> ShadeLookup)
{
    /// <summary>
    /// 768 bytes of base colours (256 x 3) plus 8192 of shade lookup (32 x 256).
    /// </summary>
    public const int FileSize = 8960;
}
