/*
 * Reads an 8-bit BMP by taking the pixel data offset, width and height from fixed header positions
 * and checking that all rows fit in the file. It then copies each row into an index array with the
 * top row first.
 */
using System.Buffers.Binary;
using QUAVIRA.Content;

namespace QUAVIRA.Content.Textures;

public static class IndexedBitmapReader
{
    private const int PixelOffsetAt = 10;

    private const int SizeAt = 18;

    public static IndexedBitmap Parse(ReadOnlyMemory<byte> file)
    {
        ByteReader reader = new(file, "BMP");
        reader.Seek(PixelOffsetAt);
        int pixelOffset = reader.ReadInt32();
        reader.Seek(SizeAt);
        int width = reader.ReadInt32();
        int height = reader.ReadInt32();
        if (width <= 0 || height <= 0)
        {
            throw reader.Fail($"size {width} x {height}");
        }

        // Rows are rounded up to a multiple of four bytes, so width 5 gives (5 + 3) & ~3 = 8.
        int rowBytes = (width + 3) & ~3;
        if (pixelOffset < 0 || pixelOffset + ((long)rowBytes * height) > file.Length)
        {
            throw reader.Fail($"{height} rows of {rowBytes} bytes from {pixelOffset} pass the end ({file.Length})");
        }

        // Bottom-up on disk; flipped here. The rows are padded to four bytes and the pad is not read
        ReadOnlySpan<byte> bytes = file.Span;
        byte[] indices = new byte[width * height];
        for (int row = height - 1; row >= 0; row--)
        {
            // For height 3, output row 2 comes from the first row on disk.
            bytes.Slice(pixelOffset + ((height - 1 - row) * rowBytes), width).CopyTo(indices.AsSpan(row * width, width));
        }

        return new IndexedBitmap(width, height, indices);
    }
}
