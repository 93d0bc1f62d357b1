/*
 * Holds 32 rows of 256 RGB565 colours, read row by row, and looks one up by light level and
 * palette index.
 */
using QUAVIRA.Content;

namespace QUAVIRA.Content.Textures;

/// <summary>A light ramp: 32 rows, one per light level, each an RGB565 colour for every palette index.</summary>
public sealed record ShadeTable(ReadOnlyMemory<ushort> Rgb565)
{
    /// <summary>
    /// Casting to uint makes negative arguments fail the same bound check; shade 2 with index 10
    /// reads entry 2 * 256 + 10 = 522.
    /// </summary>
    public ushort Color(int shade, int index) => (uint)shade >= Rows || (uint)index >= Columns
        ? throw new ArgumentOutOfRangeException(nameof(shade), $"shade {shade} / index {index} outside {Rows} x {Columns}")
        : Rgb565.Span[(shade * Columns) + index];

    internal static ShadeTable Read(ByteReader reader)
    {
        ushort[] colours = new ushort[Rows * Columns];
        for (int i = 0; i < colours.Length; i++)
        {
            colours[i] = reader.ReadUInt16();
        }

        return new ShadeTable(colours);
    }

    public const int Rows = 32;

    public const int Columns = 256;

    public const int FileSize = Rows * Columns * 2;
}
