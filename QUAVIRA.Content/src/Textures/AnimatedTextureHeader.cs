namespace QUAVIRA.Content.Textures;

/// <summary>
/// The header of a game texture file. Animated textures carry a plain or compressed signature
/// and then their frame count; everything else starts with one bitmap instead.
/// </summary>
public static class AnimatedTextureHeader
{
    private const uint Plain = 0x414E5420U;
    private const uint Compressed = 0x434E5420U;

    /// <summary>
    /// Returns null when the file is under 8 bytes or carries neither signature. The count is
    /// returned as stored, without range checks.
    /// </summary>
    public static int? FrameCount(ReadOnlySpan<byte> file)
    {
        if (file.Length < 8)
            return null;

        var signature = System.BitConverter.ToUInt32(file[..4]);
        if (signature is not (Plain or Compressed))
            return null;

        return System.BitConverter.ToInt32(file[4..8]);
    }

    /// <summary>
    /// An animated texture file's frame dimensions and whether it is compressed. The compressed
    /// form stores its width and height as little-endian words rather than four-byte dwords.
    /// </summary>
    public static (int Width, int Height, bool IsCompressed)? Picture(ReadOnlySpan<byte> file)
        => file.Length < 16
            ? null
            : System.BitConverter.ToUInt32(file[..4]) switch
            {
                Plain =>
                    (System.BitConverter.ToInt32(file[8..12]), System.BitConverter.ToInt32(file[12..16]), false),
                Compressed =>
                    ((int)System.BitConverter.ToUInt16(file[8..10]), (int)System.BitConverter.ToUInt16(file[10..12]), true),
                _ => null
            };
}

/// <summary>
/// An animated game texture, decoded to palette indices from its plain or compressed form.
/// Each frame is a row-by-row block of palette indices, <c>0</c> being transparent. The
/// shading ramp rides along for shade instructions.
/// </summary>
public sealed record AnimatedTextureSet(
    int Width,
    int Height,
    IReadOnlyList<byte[]> Frames,
    IReadOnlyList<ushort> Shades)
{
    private const uint Plain = 0x414E5420U;
    private const uint Compressed = 0x434E5420U;

    /// <summary>The plain header: signature, frame count, width and height as dwords.</summary>
    private const int HeaderBytes = 16;

    /// <summary>
    /// The shade table holds 8192 16-bit entries, which is 16384 bytes, placed right after either
    /// header.
    /// </summary>
    private const int ShadeBytes = 8192 << 1;

    /// <summary>The compressed header keeps width and height as 16-bit words.</summary>
    private const int CompressedHeaderBytes = 12;

    public static AnimatedTextureSet? Read(ReadOnlySpan<byte> file)
    {
        // The smallest well-formed animated file, and its signature. Each read guards itself:
        // the sizes come from the file, and a short or inconsistent one bails without indexing.
        if (file.Length >= CompressedHeaderBytes + ShadeBytes &&
            System.BitConverter.ToUInt32(file[..4]) == Compressed)
        {
            return ReadCompressed(file);
        }

        // The plain form needs 4 more header bytes than the compressed one: 16400 bytes against
        // 16396.
        if (file.Length < HeaderBytes + ShadeBytes ||
            System.BitConverter.ToUInt32(file[..4]) != Plain)
        {
            return null;
        }

        var frameCount = System.BitConverter.ToInt32(file[4..8]);
        var width = System.BitConverter.ToInt32(file[8..12]);
        // Height is the dword at bytes 12–15.
        var height = System.BitConverter.ToInt32(file[CompressedHeaderBytes..16]);
        var frameBytes = (long)width * height;
        // The products are long, so large dimensions cannot wrap. For example, 4 frames of 64×64
        // need 16 + 16384 + 16384 = 32784 bytes.
        if (frameCount <= 0 || frameBytes <= 0 || HeaderBytes + ShadeBytes + frameCount * frameBytes > file.Length)
            return null;

        var shades = new ushort[ShadeBytes >> 1];
        for (var index = 0; index < shades.Length; index++)
            shades[index] = System.BitConverter.ToUInt16(file[(HeaderBytes + index * 2)..]);

        var frames = new byte[frameCount][];
        for (var frame = 0; frame < frameCount; frame++)
            frames[frame] = file.Slice(HeaderBytes + ShadeBytes + (int)(frame * frameBytes), (int)frameBytes).ToArray();

        return new AnimatedTextureSet(width, height, frames, shades);
    }

    /// <summary>
    /// The compressed form: the same frame count, width, height and shading up front, then
    /// each frame as a length, a row-offset table and run-length data, every run alternating
    /// transparent and drawn with a byte length (see <see cref="Decoded"/>).
    /// </summary>
    private static AnimatedTextureSet? ReadCompressed(ReadOnlySpan<byte> file)
    {
        var frameCount = System.BitConverter.ToInt32(file[4..8]);
        var width = (int)System.BitConverter.ToUInt16(file[8..10]);
        var height = (int)System.BitConverter.ToUInt16(file[10..12]);
        if (frameCount <= 0 || width <= 0 || height <= 0) return null;

        // Read has already required the header and shade table, so these shade reads stay within
        // the file.
        var shades = new ushort[ShadeBytes >> 1];
        for (var index = 0; index < shades.Length; index++)
            shades[index] = System.BitConverter.ToUInt16(file[(CompressedHeaderBytes + index * 2)..]);

        var frames = new byte[frameCount][];
        var cursor = CompressedHeaderBytes + ShadeBytes;
        for (var frame = 0; frame < frameCount; frame++)
        {
            // Width and height are 16-bit here, so height * 4 stays far below the int range.
            if (cursor + 4 + height * 4 > file.Length) return null;
            var size = System.BitConverter.ToInt32(file[cursor..]);
            var rows = file.Slice(cursor + 4, height * 4);
            var dataStart = cursor + 4 + height * 4;
            if (size < 0 || dataStart + size > file.Length) return null;

            // Row offsets index into this frame's run data, not into the file.
            frames[frame] = Decoded(rows, file.Slice(dataStart, size), width, height);
            // The next frame's length word follows this frame's data directly.
            cursor = dataStart + size;
        }

        return new AnimatedTextureSet(width, height, frames, shades);
    }

    /// <summary>
    /// One compressed frame to palette indices. Each row is a table entry locating its run
    /// data; a run is a length byte, a drawn run being followed by that many pixel bytes —
    /// runs alternate transparent and drawn, the first one transparent.
    /// </summary>
    private static byte[] Decoded(ReadOnlySpan<byte> rows, ReadOnlySpan<byte> data, int width, int height)
    {
        var picture = new byte[width * height];

        for (var row = 0; row < height; row++)
        {
            // A row whose offset lies outside the data is left all transparent.
            var cursor = System.BitConverter.ToInt32(rows[(row * 4)..]);
            var column = 0;
            var transparent = true;

            // Pixels a row never reaches stay 0, which is transparent.
            while (column < width && cursor >= 0 && cursor < data.Length)
            {
                var run = data[cursor++];
                if (!transparent)
                {
                    // The copy stops at the row's end and at the data's end. The cursor still
                    // skips the full run so the next length byte is found. For example, width 10,
                    // column 8 and a run of 5 copy only 2 pixels.
                    var drawn = System.Math.Min(System.Math.Min((int)run, width - column), data.Length - cursor);
                    data.Slice(cursor, drawn).CopyTo(picture.AsSpan(row * width + column, drawn));
                    cursor += run;
                }

                // A zero-length run moves nothing and only flips the state, so a row can begin
                // with drawn pixels.
                column += run;
                transparent = !transparent;
            }
        }

        return picture;
    }
}
