using QUAVIRA.Core;
using QUAVIRA.Core.Automap;

namespace QUAVIRA.Content.Maps;

/// <summary>
/// A level's hand-drawn overview (<c>maps/lm0b{level}.lm</c>): a signature, then a table of
/// part records. Each record holds the part's extent, its size in 128x128 blocks and a
/// 256-entry colour table. Each block is one byte per pixel, an index into that table.
/// Every block also has a mask, of which the first 2048 bytes are used.
/// </summary>
public sealed class LevelMapFile
{
    public const int Signature = 19533;

    private const int HeaderBytes = 16;
    private const int PartBytes = 572;
    private const int Colours = 256;
    private const int PaletteAt = 60; // relative to a part's record
    private readonly byte[] _bytes;
    private readonly PartRecord[] _parts;
    private readonly byte[][] _pixels;
    private readonly ushort[][] _palettes;

    private sealed record PartRecord(int At, int DataAt, int MaskAt, Vec3 Min, Vec3 Max, int Terrain,
        int BlocksWide, int BlocksHigh, int BlockBytes, int MaskBytes)
    {
        public int Blocks => BlocksWide * BlocksHigh;
    }

    private LevelMapFile(byte[] bytes, PartRecord[] parts)
    {
        _bytes = bytes;
        _parts = parts;
        _pixels = new byte[parts.Length][];
        _palettes = new ushort[parts.Length][];
    }

    public static string FileName(int level) => $"maps/lm0b{level}.lm";

    /// <summary>The number of automap parts.</summary>
    public int PartCount => _parts.Length;

    public static LevelMapFile Parse(byte[] bytes)
    {
        var file = new ByteReader(bytes, "level map");
        if (file.ReadInt32() != Signature) throw file.Fail("not a level map (signature)");
        // The part count is read at byte 16, so the header bytes after the signature are skipped
        // unread.
        file.Seek(HeaderBytes);
        var parts = new PartRecord[file.ReadInt32()];
        for (var i = 0; i < parts.Length; i++)
        {
            var at = file.Position;
            // Each of the two offsets is followed by four bytes that are not used.
            var dataAt = file.ReadInt32(); file.Skip(4); // the page's blocks
            var maskAt = file.ReadInt32(); file.Skip(4); // the blocks' masks
            var min = new Vec3(file.ReadSingle(), file.ReadSingle(), file.ReadSingle());
            var max = new Vec3(file.ReadSingle(), file.ReadSingle(), file.ReadSingle());
            // Arguments evaluate left to right, so the five ints are read in file order: terrain,
            // blocks wide, blocks high, block stride, mask stride.
            parts[i] = new PartRecord(at, dataAt, maskAt, min, max,
                file.ReadInt32(), file.ReadInt32(), file.ReadInt32(), file.ReadInt32(), file.ReadInt32());
            // The fields read so far end at byte 60, where the 512-byte colour table begins. Since
            // 60 + 512 = 572, seeking here lands on the next record.
            file.Seek(at + PartBytes);
            // The sums are widened to long so large counts cannot overflow int. Later reads depend
            // on both regions ending inside the file.
            if (dataAt + (long)parts[i].BlockBytes * parts[i].Blocks > bytes.Length ||
                maskAt + (long)parts[i].MaskBytes * parts[i].Blocks > bytes.Length)
                throw file.Fail($"part {i}'s blocks lie past the file's end");
        }
        return new LevelMapFile(bytes, parts);
    }

    /// <summary>
    /// Builds the automap parts, one per stored part, each with the first 2048 bytes of every
    /// block's mask, and places them using the given interior origins.
    /// </summary>
    public IReadOnlyList<AutomapPart> NewParts(Func<int, Vec3?> interiorOrigin) => [.. _parts.Select(p =>
    {
        // Masks lie MaskBytes apart, but only the first 2048 bytes of each are copied.
        var masks = Enumerable.Range(0, p.Blocks).Select(k => _bytes.AsSpan(p.MaskAt + k * p.MaskBytes, 2048).ToArray()).ToArray();
        var part = new AutomapPart(p.Min, p.Max, p.Terrain, p.BlocksWide, p.BlocksHigh, masks);
        part.Placed(interiorOrigin);
        return part;
    })];

    /// <summary>The part's colour table: 256 16-bit colours.</summary>
    public ReadOnlySpan<ushort> Palette(int part) =>
        _palettes[part] ??= Enumerable.Range(0, Colours).Select(c =>
            BitConverter.ToUInt16(_bytes, _parts[part].At + PaletteAt + 2 * c)).ToArray();

    /// <summary>
    /// The part's page as colour indices, one byte per pixel, the part's width in blocks
    /// times 128 wide: the blocks lie in the file one after another in raster order
    /// (x fastest), each 128x128.
    /// </summary>
    public ReadOnlySpan<byte> Pixels(int part) => _pixels[part] ??= Decode(part);

    private byte[] Decode(int part)
    {
        var p = _parts[part];
        var width = p.BlocksWide * 128;
        // For example, 3 by 2 blocks give a page 384 wide and 256 high, which is 98304 bytes.
        var pixels = new byte[width * p.BlocksHigh * 128];
        for (var by = 0; by < p.BlocksHigh; by++)
            for (var bx = 0; bx < p.BlocksWide; bx++)
            {
                // Blocks lie BlockBytes apart. Only the first 16384 bytes of each, 128 rows of
                // 128, are copied.
                var block = p.DataAt + p.BlockBytes * (bx + p.BlocksWide * by);
                for (var row = 0; row < 128; row++)
                    _bytes.AsSpan(block + row * 128, 128).CopyTo(pixels.AsSpan((by * 128 + row) * width + bx * 128));
            }
        return pixels;
    }
}
