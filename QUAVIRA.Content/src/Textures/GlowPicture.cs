/*
 * Parses a glow layer from a 16-byte header holding the magic, version, width and height. The
 * header is followed by one alpha byte per pixel and then one little-endian 16-bit colour per
 * pixel. Any malformed input gives null rather than an exception.
 */
using System.Buffers.Binary;

namespace QUAVIRA.Content.Textures;

/// <summary>A glow layer: a per-pixel alpha and a 16-bit colour per pixel.</summary>
public sealed record GlowPicture(int Width, int Height, byte[] Alpha, ushort[] Colours)
{
    public static GlowPicture? Read(ReadOnlySpan<byte> file)
    {
        if (file.Length < HeaderBytes || BinaryPrimitives.ReadUInt32LittleEndian(file[..4]) != Magic
            || BinaryPrimitives.ReadInt32LittleEndian(file[4..8]) != Version)
        {
            return null;
        }

        int width = BinaryPrimitives.ReadInt32LittleEndian(file[8..12]);
        int height = BinaryPrimitives.ReadInt32LittleEndian(file[12..16]);
        // Computed as a long so that a large width times height cannot overflow before the length
        // check; a 4 x 2 layer needs 16 + 8 * 3 = 40 bytes.
        long pixels = (long)width * height;
        if (width <= 0 || height <= 0 || HeaderBytes + (pixels * 3) > file.Length)
        {
            return null;
        }

        byte[] alpha = file.Slice(HeaderBytes, (int)pixels).ToArray();
        ushort[] colours = new ushort[pixels];
        for (int i = 0; i < pixels; i++)
        {
            // Colours start after the alpha block: with 8 pixels, pixel i reads bytes 24 + 2i and
            // 25 + 2i.
            colours[i] = BinaryPrimitives.ReadUInt16LittleEndian(file[(HeaderBytes + (int)pixels + (i * 2))..]);
        }

        return new GlowPicture(width, height, alpha, colours);
    }

    public int Width { get; init; } = Width;

    public int Height { get; init; } = Height;

    /// <summary>
    /// One byte per pixel, 0 invisible to <see cref="Solid"/> solid.
    /// </summary>
    public byte[] Alpha
    {
        get => field;
        init;
    } = Alpha;

    public ushort[] Colours
    {
        get => field;
        init;
    } = Colours;

    private const int Version = 1;

    private const int HeaderBytes = 16;

    private const uint Magic = 0x414C_4620; // 1095517728

    public const int Solid = 31;
}
