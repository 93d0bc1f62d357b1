/*
 * Decodes a 16-bit MS Video 1 panorama movie into 15-bit rasters and crops each one into a
 * fixed-size view with four bytes per point. The constructor reads the AVI index and rejects any
 * other format, and any size that is not made of whole 4 x 4 blocks. View decodes frames strictly
 * in order, each starting from a copy of the one before, so the blocks a frame skips keep their
 * earlier points. Every decoded raster is kept, so asking again for a frame already reached costs
 * only the crop.
 */
using System.Buffers.Binary;

namespace QUAVIRA.Content.Screens;

/// <summary>One scene's panorama movie, decoded frame by frame.</summary>
public sealed class TownPanorama
{
    /// <summary>The size of the part of each frame a view shows.</summary>
    public const int ViewWidth = 440;
    public const int ViewHeight = 374;

    /// <summary>The panoramas' files, in order of scene.</summary>
    public static IReadOnlyList<string> Files { get; } =
        ["townavi/townhub1.avi", "townavi/townhub2.avi", "townavi/townhub3.avi"];

    /// <summary>Microsoft's Video 1 codec, named "CRAM".</summary>
    private const uint Cram = 0x4D415243;   // "CRAM" little-endian
    private const int Block = 4;

    private readonly ReadOnlyMemory<byte> _file;
    private readonly AviIndex _index;
    /// <summary>
    /// Holds the full rasters of the frames decoded so far, indexed by frame number; the list only
    /// grows.
    /// </summary>
    private readonly List<ushort[]> _decoded = new();

    public TownPanorama(ReadOnlyMemory<byte> file, string what)
    {
        _file = file;
        _index = AviIndex.Read(file.Span, what);
        if (_index.Compression != Cram || _index.Bits != 16 || _index.Width % Block != 0 || _index.Height % Block != 0)
        {
            throw new ContentFormatException(
                $"{what}: {_index.Bits} bits with compression {_index.Compression:X}, not 16-bit MS Video 1 in whole blocks");
        }
        What = what;
    }

    public string What { get; }
    public int FrameCount => _index.Frames.Count;

    /// <summary>A frame's part, built from the ones before it.</summary>
    public byte[] View(int frame)
    {
        // An out-of-range frame number is clamped to the first or last frame rather than rejected.
        frame = Math.Clamp(frame, 0, FrameCount - 1);
        while (_decoded.Count <= frame)
        {
            // Frames after the first are built on the one before.
            var pixels = _decoded.Count == 0
                ? new ushort[_index.Width * _index.Height]
                : (ushort[])_decoded[^1].Clone();
            var (dataPosition, size) = _index.Frames[_decoded.Count];
            Decode(_file.Span.Slice(dataPosition, size), pixels);
            _decoded.Add(pixels);
        }

        var raster = _decoded[frame];
        var view = new byte[ViewWidth * ViewHeight * 4];
        // Only the raster's top-left part is copied, and a raster smaller than the view leaves the
        // rest of the view zero. Each 5-bit channel is widened by repeating its top bits, so 31
        // becomes 248 | 7 = 255 and 0 stays 0, stored as red, green, blue, 255.
        for (int y = 0; y < Math.Min(ViewHeight, _index.Height); y++)
            for (int x = 0; x < Math.Min(ViewWidth, _index.Width); x++)
            {
                ushort value = raster[y * _index.Width + x];
                int at = (y * ViewWidth + x) * 4;
                int red = (value >> 10) & 0x1F, green = (value >> 5) & 0x1F, blue = value & 0x1F;
                (view[at], view[at + 1], view[at + 2], view[at + 3]) =
                    ((byte)((red << 3) | (red >> 2)), (byte)((green << 3) | (green >> 2)), (byte)((blue << 3) | (blue >> 2)), (byte)255);
            }
        return view;
    }

    private void Decode(ReadOnlySpan<byte> d, ushort[] pixels)
    {
        int width = _index.Width;
        int at = 0;
        int skip = 0;
        Span<ushort> colors = stackalloc ushort[8];
        // Blocks run from the raster's last block row upward and left to right, and each block's
        // rows are written from its bottom row y up to y - 3. If the data runs out, the frame ends
        // early and the remaining points keep their inherited values.
        for (int blockY = _index.Height / Block - 1; blockY >= 0; blockY--)
            for (int blockX = 0; blockX < width / Block; blockX++)
            {
                if (skip > 0)
                {
                    skip--;
                }
                else
                {
                    if (at + 2 > d.Length) return;
                    byte low = d[at], high = d[at + 1]; at += 2;
                    int x = blockX * Block, y = blockY * Block + Block - 1;
                    if ((high & 0xFC) == 0x84)
                    {
                        // A code word whose high byte is 0x84 to 0x87 skips a count of blocks held
                        // in its low ten bits, this block included, so low 3 with high 0x84 skips
                        // this block and two more.
                        skip = ((high - 0x84) << 8) + low - 1;
                        continue;
                    }

                    if (high < 0x80)
                    {
                        int block = (high << 8) | low;
                        colors[0] = Word(d, ref at); colors[1] = Word(d, ref at);
                        // Bit 15 of the first color chooses between eight colors, a pair for each
                        // 2 x 2 quarter, and two colors for the whole block. Flag bits are taken
                        // low first, and a set bit picks the pair's first color, so with eight
                        // colors the point at dx 1, dy 3 with a clear bit uses index 4 + 0 + 1 =
                        // 5.
                        bool fours = (colors[0] & 0x8000) != 0;
                        for (int i = 2; fours && i < 8; i++) colors[i] = Word(d, ref at);
                        for (int dy = 0; dy < Block; dy++)
                            for (int dx = 0; dx < Block; dx++)
                            {
                                int bit = ((block & 1) ^ 1);
                                pixels[(y - dy) * width + x + dx] =
                                    (ushort)(colors[fours ? ((dy & 0x2) << 1) + (dx & 0x2) + bit : bit] & 0x7FFF);
                                block >>= 1;
                            }
                        continue;
                    }

                    // Any other word fills the whole block with one color, its top bit cleared.
                    ushort color = (ushort)(((high << 8) | low) & 0x7FFF);
                    for (int dy = 0; dy < Block; dy++)
                        pixels.AsSpan((y - dy) * width + x, Block).Fill(color);
                }
            }
    }

    private static ushort Word(ReadOnlySpan<byte> d, ref int at)
    {
        if (at + 2 > d.Length) throw new ContentFormatException($"a panorama frame's block runs past its data");
        var value = BinaryPrimitives.ReadUInt16LittleEndian(d[at..]);
        at += 2;
        return value;
    }
}
