/*
 * Decodes a PNG byte span into an Image of packed 32-bit pixels, with straight alpha in the top
 * byte. Read walks the chunks: it takes size and colour type from IHDR and colours from PLTE, and
 * joins every IDAT body into one stream. It then inflates that stream with ZLibStream and passes
 * each scanline to Unfilter, which calls Paeth for filter 4. Read swaps two row buffers after each
 * row, so the row above stays available to the predictors.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace QUAVIRA.Launcher;

// Only what the launcher's drawing uses: 8-bit RGB, RGBA or palette, all five filters, every IDAT in file order.
// Unsupported files are rejected, never guessed.
internal static class Png
{
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    public static Image Read(ReadOnlySpan<byte> file)
    {
        if (file.Length < 8 || !file[..8].SequenceEqual(Signature))
            throw new InvalidDataException("not a PNG file");
        var width = 0;
        var height = 0;
        var depth = 0; // 3 for RGB, 4 for RGBA, 1 for palette indices
        uint[]? palette = null;
        using var data = new MemoryStream();
        for (var at = 8;;)
        {
            // Each chunk has a 4-byte length, a 4-byte type, the body and a 4-byte CRC, which
            // makes 12 bytes of framing; the CRC is skipped.
            if (at + 12 > file.Length) throw new InvalidDataException("PNG ends before IEND");
            var length = BinaryPrimitives.ReadInt32BigEndian(file[at..]);
            if (length < 0 || at + 12 + length > file.Length)
                throw new InvalidDataException("PNG chunk runs past the end");
            var type = file.Slice(at + 4, 4);
            var body = file.Slice(at + 8, length);
            at += 12 + length;
            if (type.SequenceEqual("IHDR"u8))
            {
                width = BinaryPrimitives.ReadInt32BigEndian(body);
                height = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                depth = body[9] switch { 6 => 4, 2 => 3, 3 => 1, _ => 0 };
                palette = body[9] == 3 ? [] : null; // an indexed file's colours come from its PLTE chunk
                // Bytes 8, 9 and 12 are bit depth, colour type and interlace method. With at most
                // 4 bytes per pixel, the pixel cap keeps every buffer size within int range.
                if (body[8] != 8 || depth == 0 || body[12] != 0 || width <= 0 || height <= 0
                    || (long)width * height > 16_777_216)
                    throw new InvalidDataException(
                        "only 8-bit RGB, RGBA or palette PNG files, not interlaced (convert with Convert-LauncherArt.ps1)");
            }
            else if (type.SequenceEqual("PLTE"u8) && palette is not null)
            {
                // Trailing bytes past a multiple of three are dropped, so a 768-byte body gives
                // 256 entries.
                palette = new uint[length / 3];
                for (var i = 0; i < palette.Length; i++)
                    palette[i] = 0xff000000u | (uint)body[3 * i] << 16 | (uint)body[3 * i + 1] << 8 | body[3 * i + 2];
            }
            else if (type.SequenceEqual("IDAT"u8)) data.Write(body);
            else if (type.SequenceEqual("IEND"u8)) break;
        }

        var row = width * depth;
        // Each scanline starts with its filter-type byte: 10 RGBA pixels take 41 bytes.
        var inflated = new byte[(row + 1) * height];
        data.Position = 0;
        // ReadExactly throws if the stream inflates to fewer bytes than the image needs.
        using (var flate = new ZLibStream(data, CompressionMode.Decompress))
            flate.ReadExactly(inflated);
        // Starts zeroed, standing in for the row above the first.
        var previous = new byte[row];
        var current = new byte[row];
        var pixels = new uint[width * height];
        for (var y = 0; y < height; y++)
        {
            var scanline = inflated.AsSpan(y * (row + 1), row + 1);
            Unfilter(scanline[0], scanline[1..], previous, current, depth);
            for (var x = 0; x < width; x++)
            {
                var i = x * depth;
                // An indexed file with no PLTE keeps an empty palette, so any index throws.
                pixels[y * width + x] = palette is not null
                    ? palette[current[i] < palette.Length ? current[i] : throw new InvalidDataException("PNG palette index out of range")]
                    : (uint)(depth == 4 ? current[i + 3] : 0xff) << 24
                      | (uint)current[i] << 16 | (uint)current[i + 1] << 8 | current[i + 2];
            }

            (current, previous) = (previous, current);
        }

        return new Image(width, height, pixels);
    }

    private static void Unfilter(byte filter, ReadOnlySpan<byte> line, byte[] previous, byte[] current, int bpp)
    {
        for (var i = 0; i < line.Length; i++)
        {
            // Neighbours before the first pixel count as zero; bpp is bytes per pixel.
            var left = i >= bpp ? current[i - bpp] : 0;
            var up = previous[i];
            var upLeft = i >= bpp ? previous[i - bpp] : 0;
            var predictor = filter switch
            {
                0 => 0,
                1 => left,
                2 => up,
                3 => (left + up) / 2,
                4 => Paeth(left, up, upLeft),
                _ => throw new InvalidDataException($"PNG row filter {filter} unknown"),
            };
            // The byte cast wraps modulo 256, so 200 + 100 stores 44.
            current[i] = (byte)(line[i] + predictor);
        }
    }

    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var (pa, pb, pc) = (Math.Abs(p - a), Math.Abs(p - b), Math.Abs(p - c));
        // Returns the neighbour closest to left + up - upLeft, with ties going to left, then up:
        // for 10, 20 and 15, p is 15 and up-left wins.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
