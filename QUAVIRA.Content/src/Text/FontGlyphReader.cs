namespace QUAVIRA.Content.Text;

/// <summary>One glyph: a width and <c>Width×height</c> palette-index pixels, row by row.</summary>
public sealed record FontGlyph(int Width, byte[] Pixels);

public sealed record GameFont(
    FontGlyphKind Kind,
    int Height,
    int Spacing,
    IReadOnlyList<FontGlyph> Glyphs)
{
    /// <summary>
    /// The pixel width of a string set in the font: each glyph's width plus the inter-character
    /// spacing.
    /// </summary>
    public int Width(ReadOnlySpan<char> text)
    {
        var width = 0;

        foreach (var character in text)
            width += (character < Glyphs.Count ? Glyphs[character].Width : 0) + Spacing;

        return width;
    }
}

/// <summary>
/// Decodes the game's font files (`DTA/D6FNT*.FNT`): a 14-byte header carrying the glyph
/// height, etc., then fixed-size glyphs of a width and one-byte pixels. Pixel values are
/// colour-map indices, top row first.
/// </summary>
public static class FontGlyphReader
{
    private const int Header = 14;
    private const int HeightAt = 2;
    private const int KindAt = 4;
    private const int SpacingAt = 8;
    private const int CharBytesAt = 12;

    /// <summary>The most glyphs a font holds.</summary>
    private const int Characters = 128;

    public static GameFont Read(ReadOnlyMemory<byte> file, string name)
    {
        var reader = new ByteReader(file, name);
        if (file.Length < Header)
            throw reader.Fail("shorter than the font header");

        reader.Seek(HeightAt);
        var height = reader.ReadInt16();
        reader.Seek(KindAt);
        var kind = reader.ReadUInt16();
        reader.Seek(SpacingAt);
        var spacing = reader.ReadInt16();
        reader.Seek(CharBytesAt);
        var glyphBytes = reader.ReadInt16();
        // Only kinds 0 and 1 reach the FontGlyphKind cast. A glyph size under 2 could not hold the
        // width.
        if (height <= 0 || glyphBytes < 2 || kind > 1)
            throw reader.Fail($"height {height}, kind {kind}, glyph size {glyphBytes}");

        // Glyphs are fixed-size, carry their own width, and are laid end to end; read as many
        // whole ones as the file holds, up to 128.
        var count = Math.Min(Characters, (file.Length - Header) / glyphBytes);
        var glyphs = new FontGlyph[count];

        for (var index = 0; index < count; index++)
        {
            reader.Seek(Header + index * glyphBytes);
            // A negative stored width is read as 0.
            var width = Math.Max(0, (int)reader.ReadInt16());
            // A width whose pixels would overflow the glyph slot yields an empty glyph rather than
            // reading into the next one. With height 8 and 50-byte glyphs, widths up to 6 fit.
            glyphs[index] = 2 + width * height <= glyphBytes
                ? new FontGlyph(width, reader.ReadBytes(width * height))
                : new FontGlyph(0, []);
        }

        return new GameFont((FontGlyphKind)kind, height, spacing, glyphs);
    }
}
