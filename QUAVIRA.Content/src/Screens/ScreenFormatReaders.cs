using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Content.Screens;

/// <summary>
/// A pointer: the name of its picture, the spot that must stay where the mouse is, the size of a frame
/// and how the frames play.
/// </summary>
public sealed record PointerFile(string Picture, int HotX, int HotY, int FrameWidth, int FrameHeight,
    IReadOnlyList<(int Frame, int Tick)> Steps);

/// <summary>Reads a pointer's text file.</summary>
public static class PointerReader
{
    /// <summary>Pure green, the key colour of a pointer's picture.</summary>
    public const int Key = 65280;

    /// <summary>Everything in <paramref name="file"/>.</summary>
    public static PointerFile Read(ReadOnlyMemory<byte> file, string what)
    {
        // Trim also drops the carriage return of CRLF files, and blank lines are removed before
        // counting, so line k here is the k-th non-blank line. The order is picture, hot X, hot Y,
        // frame count, frame width, frame height, step count, then one step per line.
        string[] lines = Encoding.ASCII.GetString(file.Span).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        if (lines.Length < 7)
            throw new ContentFormatException($"{what}: {lines.Length} lines, a pointer has at least 7");

        int Number(string text)
        {
            // Negative values are rejected, so the hot spot, the sizes and the ticks are never
            // below zero.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 0)
                throw new ContentFormatException($"{what}: \"{text}\" is not a number");
            return n;
        }

        int frameCount = Number(lines[3]);
        int frameWidth = Number(lines[4]);
        int frameHeight = Number(lines[5]);
        int stepCount = Number(lines[6]);
        var steps = new List<(int Frame, int Tick)>();
        // Stops at the end of the file even when the step count asks for more lines.
        for (int k = 0; k < stepCount && 7 + k < lines.Length; k++)
        {
            string[] step = lines[7 + k].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int frame = step.Length > 0 ? Number(step[0]) : 0;
            // The frame is clamped to the last frame, or to 0 when the frame count is 0. With 4
            // frames, "9 50" becomes (3, 50). A line with only a frame plays for 100 ticks.
            steps.Add((Math.Min(frame, Math.Max(0, frameCount - 1)), step.Length > 1 ? Number(step[1]) : 100));
        }

        // Checked after the steps, so a bad step number is reported before a zero frame size.
        if (frameWidth == 0 || frameHeight == 0)
            throw new ContentFormatException($"{what}: a frame of {frameWidth} x {frameHeight}");
        // With no steps the first frame is shown for 100 ticks.
        string picture = lines[0];
        int hotX = Number(lines[1]);
        int hotY = Number(lines[2]);
        if (steps.Count <= 0) steps = [(0, 100)];
        return new PointerFile(picture, hotX, hotY, frameWidth, frameHeight, steps);
    }
}

/// <summary>
/// Where the frames of an AVI file lie, with the picture's size and pixel format.
/// </summary>
internal sealed record AviIndex(int Width, int Height, int Bits, uint Compression,
    IReadOnlyList<(int Offset, int Length)> Frames)
{
    private const int ChunkHeader = 8;
    private const int ListHeader = 12;
    private const int MainHeaderFields = 40;
    private const int BitCountOffset = 14;
    private const int CompressionOffset = 16;

    /// <summary>
    /// Every frame chunk (<c>xxdb</c> for uncompressed data, <c>xxdc</c> for a compressed frame) in
    /// <paramref name="d"/>, lists walked, along with the picture's size and pixel format from its
    /// <c>avih</c> and <c>strf</c> headers.
    /// </summary>
    public static AviIndex Read(ReadOnlySpan<byte> d, string what)
    {
        // A RIFF file opens with "RIFF", a 4-byte size and the form type. The walk starts past
        // these 12 bytes and runs to the end of the span, not to the stored size.
        if (d.Length < ListHeader || !Tag(d, 0, "RIFF") || !Tag(d, 8, "AVI "))
            throw new ContentFormatException($"{what}: not an AVI file");
        var index = new Builder();
        Walk(d, ListHeader, d.Length, what, index);
        if (index.Width <= 0 || index.Height <= 0 || index.Frames.Count == 0)
            throw new ContentFormatException($"{what}: no picture size or no frames");
        return new AviIndex(index.Width, index.Height, index.Bits, index.Compression, index.Frames);
    }

    private static void Walk(ReadOnlySpan<byte> d, int from, int to, string what, Builder index)
    {
        for (int c = from; c + ChunkHeader <= to;)
        {
            // Each chunk is a 4-byte tag and a 4-byte little-endian length, followed by its data.
            int length = BinaryPrimitives.ReadInt32LittleEndian(d[(c + 4)..]);
            if (length < 0 || c + ChunkHeader + length > d.Length)
                throw new ContentFormatException($"{what}: a chunk at {c} runs past the file's end");
            if (Tag(d, c, "LIST"))
                Walk(d, c + ListHeader, c + ChunkHeader + length, what, index);
            else if (Tag(d, c, "avih") && length >= MainHeaderFields)
            {
                // Width and height sit 32 and 36 bytes into the main header. A later avih
                // overwrites an earlier one.
                index.Width = BinaryPrimitives.ReadInt32LittleEndian(d[(c + ChunkHeader + 32)..]);
                index.Height = BinaryPrimitives.ReadInt32LittleEndian(d[(c + ChunkHeader + 36)..]);
            }
            else if (Tag(d, c, "strf") && length > 20)
            {
                index.Bits = BinaryPrimitives.ReadUInt16LittleEndian(d[(c + ChunkHeader + BitCountOffset)..]);
                index.Compression = BinaryPrimitives.ReadUInt32LittleEndian(d[(c + ChunkHeader + CompressionOffset)..]);
            }
            else if (d[c + 2] == (byte)'d' && d[c + 3] is (byte)'b' or (byte)'c')
                index.Frames.Add((c + ChunkHeader, length));
            // Chunk data is padded to an even length: a 7-byte chunk takes 8 + 7 + 1 = 16 bytes.
            c += ChunkHeader + length + (length & 1);
        }
    }

    private static bool Tag(ReadOnlySpan<byte> d, int at, string tag) =>
        d[at] == tag[0] && d[at + 1] == tag[1] && d[at + 2] == tag[2] && d[at + 3] == tag[3];

    /// <summary>
    /// Bits and Compression stay 0 when no strf chunk is found.
    /// </summary>
    private sealed class Builder { public int Width, Height, Bits; public uint Compression; public List<(int Offset, int Length)> Frames { get; } = []; }
}

/// <summary>
/// Uncompressed 8-bit Windows bitmaps, read as colour indices.
/// </summary>
public static class IndexedPictureReader
{
    private const int DataOffset = 10;
    private const int WidthOffset = 18;
    private const int HeightOffset = 22;
    private const int BitsOffset = 28;
    private const int CompressionOffset = 30;
    private const int HeaderEnd = 34;

    /// <summary>The name of the spell mask's file.</summary>
    public const string SpellMaskFile = "SPELLMASK.BMP";

    /// <summary>Everything in <paramref name="file"/>: its pixels, top row first, whatever order a file stores them in.</summary>
    public static IndexedPicture Read(ReadOnlyMemory<byte> file, string what)
    {
        ReadOnlySpan<byte> d = file.Span;
        if (d.Length < HeaderEnd || d[0] != (byte)'B' || d[1] != (byte)'M' ||
            BinaryPrimitives.ReadUInt16LittleEndian(d[BitsOffset..]) != 8 ||
            BinaryPrimitives.ReadUInt32LittleEndian(d[CompressionOffset..]) != 0)
            throw new ContentFormatException($"{what}: not an uncompressed 8-bit bitmap file");
        int data = BinaryPrimitives.ReadInt32LittleEndian(d[DataOffset..]);
        int width = BinaryPrimitives.ReadInt32LittleEndian(d[WidthOffset..]);
        int height = BinaryPrimitives.ReadInt32LittleEndian(d[HeightOffset..]);
        // Math.Abs(int.MinValue) would throw OverflowException.
        if (height == int.MinValue)
            throw new ContentFormatException($"{what}: a height of {height}");
        bool up = height > 0;
        height = Math.Abs(height);
        // Stored rows are padded to a multiple of 4 bytes. A width of 5 takes 8.
        int row = (width + 3) & ~3;
        // The long products keep a large row times height from wrapping. The data offset may not
        // point into the header fields.
        if (width <= 0 || width > d.Length || data < HeaderEnd || data + (long)row * height > d.Length)
            throw new ContentFormatException($"{what}: the pixels run past the file's end");
        var pixels = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            int storedRow = data + (up ? height - 1 - y : y) * row;  // a negative height stores rows top first
            d.Slice(storedRow, width).CopyTo(pixels.AsSpan(y * width, width));
        }
        return new IndexedPicture(width, height, pixels);
    }
}

/// <summary>
/// A decoded picture: red, green, blue and alpha bytes per pixel, the top row first.
/// </summary>
public sealed record RgbPicture(int Width, int Height, byte[] Rgba);

/// <summary>Uncompressed Windows bitmaps: 24-, 8- or 32-bit, with one key colour made transparent when asked.</summary>
public static class RgbPictureReader
{
    private const int DataOffset = 10;
    private const int WidthOffset = 18;
    private const int HeightOffset = 22;
    private const int BitsOffset = 28;
    private const int CompressionOffset = 30;
    private const int HeaderEnd = 34;

    /// <summary>True when <paramref name="file"/> starts with "BM" and its pixels are 24-, 8- or 32-bit.</summary>
    public static bool IsRgb(ReadOnlySpan<byte> file) =>
        file.Length >= HeaderEnd && file[0] == (byte)'B' && file[1] == (byte)'M' &&
        BinaryPrimitives.ReadUInt16LittleEndian(file[BitsOffset..]) is 8 or 24 or 32;

    /// <summary>Pure green, a key colour.</summary>
    public const int Green = 65280;

    /// <summary>Everything in <paramref name="file"/>, red, green, blue and alpha per pixel, the first row on top.</summary>
    public static RgbPicture Read(ReadOnlyMemory<byte> file, string what, int? mask = null)
    {
        ReadOnlySpan<byte> d = file.Span;
        if (!IsRgb(d) || BinaryPrimitives.ReadUInt32LittleEndian(d[CompressionOffset..]) != 0)
            throw new ContentFormatException($"{what}: not an uncompressed 24-bit, 8-bit or 32-bit bitmap file");
        int depth = BinaryPrimitives.ReadUInt16LittleEndian(d[BitsOffset..]);
        int data = BinaryPrimitives.ReadInt32LittleEndian(d[DataOffset..]);
        int width = BinaryPrimitives.ReadInt32LittleEndian(d[WidthOffset..]);
        int height = BinaryPrimitives.ReadInt32LittleEndian(d[HeightOffset..]);
        if (height == int.MinValue)
            throw new ContentFormatException($"{what}: a height of {height}");
        bool up = height > 0;
        height = Math.Abs(height);
        // depth / 8 gives 1, 3 or 4 bytes a pixel. Five 24-bit pixels make 15 bytes, padded to 16.
        int row = (width * (depth / 8) + 3) & ~3;
        if (width <= 0 || (long)width * (depth / 8) > d.Length || data < HeaderEnd || data + (long)row * height > d.Length)
            throw new ContentFormatException($"{what}: the pixels run past the file's end");
        var rgba = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            int storedRow = data + (up ? height - 1 - y : y) * row;
            for (int x = 0; x < width; x++)
            {
                // The colour table is read from byte 54, after a 14-byte file header and a 40-byte
                // info header.
                int p = depth == 8 ? 54 + 4 * d[storedRow + x] : storedRow + 3 * x;  // B, G, R order; colour table entries four bytes apart
                // The entry must end before the pixel data. Index 255 reaches byte 1076.
                if (p + 2 >= data && depth == 8) throw new ContentFormatException($"{what}: a colour index past the colour table");
                if (depth == 32) p = storedRow + 4 * x;  // four bytes a pixel, the fourth is alpha
                byte blue = d[p], green = d[p + 1], red = d[p + 2];
                // The mask is 0xRRGGBB, and alpha is ignored. Green, 65280, is 0x00FF00.
                bool keyed = mask is not null && ((red << 16) | (green << 8) | blue) == mask.Value;
                byte alpha = depth == 32 ? d[p + 3] : (byte)255;  // every other pixel is solid
                (rgba[(y * width + x) * 4], rgba[(y * width + x) * 4 + 1], rgba[(y * width + x) * 4 + 2], rgba[(y * width + x) * 4 + 3]) =
                    keyed ? ((byte)0, (byte)0, (byte)0, (byte)0) : (red, green, blue, alpha);
            }
        }
        return new RgbPicture(width, height, rgba);
    }
}
