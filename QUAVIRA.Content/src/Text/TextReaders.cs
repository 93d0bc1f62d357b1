using QUAVIRA.Core.Text;

namespace QUAVIRA.Content.Text;

/// <summary>
/// Decodes the text the game puts on screen: its string table (every menu and system text),
/// its message book (every in-game conversation), and its bitmap fonts.
/// </summary>
public static class TextReaders
{
    public const string StringFile = "D6STRING.DAT";
    public const string MessageFile = "TEXTPAK.000";
    public const string DialogFontFile = "D6FNT57.FNT";
    public const string PanelFontFile = "D6FNT47.FNT";
    public const string NewWordFontFile = "D6FNT53.FNT";
    public const string HeadingFontFile = "D6FNT48.FNT";
    public const string NoteFontFile = "D6FNT40.FNT";

    /// <summary>The size of the font header.</summary>
    private const int FontHeader = 14;
    private const int FontSpacing = 8;
    private const int FontHeight = 2;
    private const int FontCharBytes = 12;
    private const int Glyphs = 256;

    /// <summary>
    /// `D6STRING.DAT`: a count, then id–offset pairs, then the NUL-terminated text the offsets
    /// point at.
    /// </summary>
    public static StringTable ReadStrings(ReadOnlyMemory<byte> file)
    {
        var reader = new ByteReader(file, StringFile);
        var count = reader.ReadInt32();
        // This is computed in long so a huge count cannot wrap. For example, 3 entries need 4 + 24
        // = 28 bytes.
        if (count <= 0 || 4L + 8L * count > file.Length)
            throw reader.Fail($"string count {count} does not fit the file");

        var entries = new StringEntry[count];

        for (var index = 0; index < count; index++)
        {
            var id = reader.ReadInt32();
            var offset = reader.ReadInt32();
            // An offset is only required to fall inside the file.
            if (offset < 0 || offset >= file.Length)
                throw reader.Fail($"string {id} at {offset} outside the file");

            entries[index] = new StringEntry(id, offset);
        }

        // ToArray copies the bytes, so the table holds its own copy of the text.
        return new StringTable(entries, file.ToArray());
    }

    /// <summary>
    /// `TEXTPAK.000`: a count, then one 12-byte head per message – its number, its offset and
    /// its size.
    /// </summary>
    public static TextPak ReadMessages(ReadOnlyMemory<byte> file)
    {
        var reader = new ByteReader(file, MessageFile);
        var count = reader.ReadInt32();
        // Twelve bytes per head, computed in long for the same reason. For example, 2 messages
        // need 28 bytes.
        if (count <= 0 || 4L + 12L * count > file.Length)
            throw reader.Fail($"message count {count} does not fit the file");

        var heads = new TextPakHead[count];

        for (var index = 0; index < count; index++)
        {
            // C# evaluates arguments left to right, so number, offset and size are read in file
            // order.
            var head = new TextPakHead(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
            // The sum is taken in long so it cannot wrap past the check. A zero-size message may
            // start at the file's end.
            if (head.Offset < 0 || head.Size < 0 || (long)head.Offset + head.Size > file.Length)
                throw reader.Fail($"message {head.Number} at {head.Offset}+{head.Size} outside the file");

            heads[index] = head;
        }

        return new TextPak(heads, file.ToArray());
    }

    /// <summary>
    /// A bitmap font file's metrics: the header carries the glyph height, spacing and glyph
    /// size, then fixed-size glyphs, each led by its two-byte width.
    /// </summary>
    public static FontMetrics ReadFont(ReadOnlyMemory<byte> file, string name)
    {
        var reader = new ByteReader(file, name);
        if (file.Length < FontHeader)
            throw reader.Fail("shorter than the font header");

        reader.Seek(FontHeight);
        var height = reader.ReadInt16();
        reader.Seek(FontSpacing);
        var spacing = reader.ReadInt16();
        reader.Seek(FontCharBytes);
        var glyphSize = reader.ReadInt16();
        // Under 2, the slot cannot hold its width, and a size of 0 would divide by zero below.
        if (glyphSize < 2)
            throw reader.Fail($"glyph size {glyphSize}");

        // A partial trailing glyph is dropped. For example, 264 bytes of 50-byte glyphs give 5
        // widths.
        var count = Math.Min(Glyphs, (file.Length - FontHeader) / glyphSize);
        var widths = new short[count];

        for (var index = 0; index < count; index++)
        {
            reader.Seek(FontHeader + index * glyphSize);
            widths[index] = reader.ReadInt16();
        }

        return new FontMetrics(widths, spacing, height);
    }
}
