using System.Buffers.Binary;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Content.Screens;

/// <summary>Reads a Windows bitmap's size from its info header.</summary>
public static class PictureSizeReader
{
    private const int WidthOffset = 18;
    /// <summary>
    /// The width sits at byte 18 and the height at byte 22, four bytes each, so 26 bytes cover
    /// both.
    /// </summary>
    private const int HeaderEnd = 26;

    /// <summary>A bitmap file's width and height.</summary>
    public static ScreenSize Read(ReadOnlyMemory<byte> file, string what)
    {
        var span = file.Span;
        if (span.Length < HeaderEnd || span[0] != 'B' || span[1] != 'M')
            throw new ContentFormatException($"{what}: not a bitmap file");

        // A negative height means the rows run down; only the magnitude is the picture's.
        int height = BinaryPrimitives.ReadInt32LittleEndian(span[22..]);
        // Rows running down and rows running up give the same size.
        return new(BinaryPrimitives.ReadInt32LittleEndian(span[WidthOffset..]), height < 0 ? -height : height);
    }
}
