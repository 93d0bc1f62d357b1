using System.IO.Compression;

namespace QUAVIRA.Host.Common;

/// <summary>The standard library knows nothing of writing an image. A window's picture
/// needs exactly this far: a flat RGBA buffer, written as the PNG it would be opened as.</summary>
public static class PngWriter
{
    static ReadOnlySpan<byte> Signature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    /// <summary>The framebuffer, straight -- the picture the window shows.</summary>
    public static byte[] Encode(Framebuffer picture) => Encode(picture.Width, picture.Height, picture.Rgba);
    /// <summary>A buffer written out as truecolour; its alpha is dropped.</summary>
    public static byte[] Encode(int width, int height, byte[] rgba)
    {
        using var output = new MemoryStream();
        output.Write(Signature);
        var header = new byte[13];
        WriteBigEndian(header, 0, width);
        WriteBigEndian(header, 4, height);
        header[8] = 8;  // the depth
        header[9] = 2;  // the colour type: truecolour, no alpha
        WriteChunk(output, "IHDR", header);
        // Each row is one filter byte followed by 3 bytes per pixel; width 4 gives 13 bytes.
        var rows = new byte[height * (width * 3 + 1)];
        for (var y = 0; y < height; y++)
        {
            var row = y * (width * 3 + 1);
            rows[row] = 0;  // the filter: none
            for (var x = 0; x < width; x++)
                Array.Copy(rgba, (y * width + x) * 4, rows, row + 1 + x * 3, 3);
        }
        using var pixels = new MemoryStream();
        // IDAT needs zlib framing, not raw deflate. The stream is disposed before pixels is read
        // so the final block and checksum are flushed, hence leaveOpen.
        using (var deflate = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(rows);
        WriteChunk(output, "IDAT", pixels.ToArray());
        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    static void WriteChunk(Stream output, string type, byte[] data)
    {
        var length = new byte[4];
        WriteBigEndian(length, 0, data.Length);
        output.Write(length);
        var content = new byte[4 + data.Length];
        // The chunk type must be exactly four ASCII characters.
        for (var i = 0; i < 4; i++)
            content[i] = (byte)type[i];
        data.CopyTo(content, 4);
        output.Write(content);
        var checksum = new byte[4];
        // The CRC covers the type and data, not the length.
        WriteBigEndian(checksum, 0, (int)Crc32(content));
        output.Write(checksum);
    }

    static void WriteBigEndian(byte[] target, int at, int value)
    {
        target[at] = (byte)(value >> 24);
        target[at + 1] = (byte)(value >> 16);
        target[at + 2] = (byte)(value >> 8);
        target[at + 3] = (byte)value;
    }

    static uint Crc32(byte[] data)
    {
        // This is CRC-32 with the reflected polynomial, all-ones start and final inversion, as PNG
        // chunks use.
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) == 0 ? crc >> 1 : (crc >> 1) ^ 0xEDB88320u;
        }
        return ~crc;
    }
}
