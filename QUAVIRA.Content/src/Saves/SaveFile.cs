/*
 * Reads and writes a save made of a header of 21 little-endian words followed by sections whose
 * offsets and lengths those words record. Parse checks the format word, reads the header, then
 * copies out the description, date, member texts, picture, the two archives, the state and each
 * present member's block. Bytes writes the same sections after a zeroed header, noting each
 * section's position as it goes, and fills in the header last. The lengths of the picture, the
 * state and each member block are not stored; Parse takes each one as the gap up to the next
 * section's offset.
 */
using System.Buffers.Binary;

namespace QUAVIRA.Content.Saves;

/// <summary>A save file. It holds a header of words, a description and a date, the member texts, a picture, two optional archives, the state and each member's block.</summary>
public sealed class SaveFile
{
    public const int Format = 320;
    public const int HeaderWords = 21;
    public const int Members = 6;
    public const int DescriptionBytes = 80;
    public const int DateBytes = 64;
    public const int MemberTextBytes = 16;
    public const int PictureBytes = 30192;
    private const int SummaryWord = 3, StateWord = 4, AdventureWord = 5;
    /// <summary>
    /// Words 9 to 14 are the six presence flags and words 15 to 20 the six member offsets, so the
    /// header needs 21 words.
    /// </summary>
    private const int AdventureLengthWord = 6, ArchiveWord = 7, ArchiveLengthWord = 8, PresentWord = 9, OffsetWord = 15;
    public const int PictureWidth = 136;
    public const int PictureHeight = 111;
    public int Warship { get; set; }
    public int UniqueBits { get; set; }
    public byte[] Description { get; set; } = new byte[DescriptionBytes];
    public byte[] Date { get; set; } = new byte[DateBytes];

    /// <summary>Two 16-byte texts per stored member: his name, and his title. The count is the number of members stored, not Members.</summary>
    public List<(byte[] Name, byte[] Title)> MemberTexts { get; set; } = [];

    /// <summary>136 by 111 of 16-bit colour.</summary>
    public byte[] Picture { get; set; } = new byte[PictureBytes];

    /// <summary>Each member's block, null where the save holds none.</summary>
    public byte[][] MemberBlocks { get; } = new byte[Members][];
    /// <summary>
    /// Null when the header's length word is zero; after a round trip, an empty array also comes
    /// back as null.
    /// </summary>
    public byte[]? AdventureArchive { get; set; }
    public byte[] State { get; set; } = [];
    public byte[]? Archive { get; set; }

    /// <summary>Packs a picture of PictureWidth by PictureHeight RGBA pixels into 16-bit 5-6-5 colour.</summary>
    public static byte[] PictureOf(ReadOnlySpan<byte> rgba)
    {
        // The input must be 136 × 111 × 4 = 60384 bytes, and the output is 136 × 111 × 2 = 30192
        // bytes, matching PictureBytes.
        if (rgba.Length != PictureWidth * PictureHeight * 4)
            throw new ArgumentException($"a save's picture is {PictureWidth} x {PictureHeight} RGBA, not {rgba.Length} bytes", nameof(rgba));
        var picture = new byte[PictureBytes];
        for (int pixel = 0; pixel < PictureWidth * PictureHeight; pixel++)
        {
            int red = rgba[4 * pixel], green = rgba[4 * pixel + 1], blue = rgba[4 * pixel + 2];
            // Alpha is ignored, and each channel keeps its top 5, 6 and 5 bits; for example, (255,
            // 128, 64) gives 0xF800 | 0x0400 | 0x0008 = 0xFC08.
            var colour = (ushort)(red >> 3 << 11 | green >> 2 << 5 | blue >> 3);
            BinaryPrimitives.WriteUInt16LittleEndian(picture.AsSpan(2 * pixel), colour);
        }
        return picture;
    }

    public static SaveFile Parse(ReadOnlySpan<byte> file)
    {
        // The length is checked before word 0 is read.
        if (file.Length < HeaderWords * 4 || Int(file, 0) != Format)
            throw new ContentFormatException($"a save of format {Format} starts with a header of {HeaderWords} words whose first is {Format}");
        var header = new int[HeaderWords];
        for (int word = 0; word < HeaderWords; word++)
            header[word] = Int(file, word * 4);

        var save = new SaveFile { Warship = header[1], UniqueBits = header[2] };
        int at = header[SummaryWord];
        save.Description = Slice(file, at, DescriptionBytes);
        save.Date = Slice(file, at + DescriptionBytes, DateBytes);
        at += DescriptionBytes + DateBytes;
        int count = Int(file, at);
        at += 4;
        // Each stored member takes 32 bytes: a name and then a title. The count comes from the
        // file and is not limited to Members.
        for (int member = 0; member < count; member++, at += 2 * MemberTextBytes)
            save.MemberTexts.Add((Slice(file, at, MemberTextBytes), Slice(file, at + MemberTextBytes, MemberTextBytes)));
        // The picture is whatever lies between the member texts and the adventure archive's
        // offset; a negative gap makes Slice throw.
        save.Picture = Slice(file, at, header[AdventureWord] - at);
        save.AdventureArchive = header[AdventureLengthWord] > 0
            ? Slice(file, header[AdventureWord], header[AdventureLengthWord]) : null;
        save.Archive = header[ArchiveLengthWord] > 0
            ? Slice(file, header[ArchiveWord], header[ArchiveLengthWord]) : null;

        // Present members are listed in member order, so their blocks must appear in the file in
        // that order; otherwise a negative length makes Slice throw.
        var present = Enumerable.Range(0, Members)
            .Where(member => header[PresentWord + member] != 0)
            .Select(member => (Member: member, Offset: header[OffsetWord + member]))
            .ToList();
        // The state ends where the first member block begins, or at the end of the file if no
        // member is present.
        int stateEnd = present.Count > 0 ? present[0].Offset : file.Length;
        save.State = Slice(file, header[StateWord], stateEnd - header[StateWord]);
        for (int i = 0; i < present.Count; i++)
        {
            int end = i + 1 < present.Count ? present[i + 1].Offset : file.Length;
            save.MemberBlocks[present[i].Member] = Slice(file, present[i].Offset, end - present[i].Offset);
        }
        return save;
    }

    public byte[] Bytes()
    {
        var header = new int[HeaderWords];
        header[0] = Format;
        header[1] = Warship;
        header[2] = UniqueBits;
        using var stream = new MemoryStream();
        // This placeholder makes stream positions equal file offsets; the real words overwrite it
        // once every position is known.
        stream.Write(new byte[HeaderWords * 4]);
        header[SummaryWord] = (int)stream.Position;
        stream.Write(Description);
        stream.Write(Date);
        stream.Write(BitConverter.GetBytes(MemberTexts.Count));
        foreach (var (name, title) in MemberTexts)
        {
            stream.Write(name);
            stream.Write(title);
        }
        stream.Write(Picture);
        header[AdventureWord] = (int)stream.Position;
        header[AdventureLengthWord] = AdventureArchive?.Length ?? 0;
        stream.Write(AdventureArchive ?? []);
        header[ArchiveWord] = (int)stream.Position;
        header[ArchiveLengthWord] = Archive?.Length ?? 0;
        stream.Write(Archive ?? []);
        // The state must be written directly before the member blocks, because Parse ends it at
        // the first block's offset.
        header[StateWord] = (int)stream.Position;
        stream.Write(State);
        for (int member = 0; member < Members; member++)
        {
            var block = MemberBlocks[member];
            if (block == null)
                continue;
            // Absent members keep zero in both their presence word and their offset word.
            header[PresentWord + member] = 1;
            header[OffsetWord + member] = (int)stream.Position;
            stream.Write(block);
        }
        var bytes = stream.ToArray();
        for (int word = 0; word < HeaderWords; word++)
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(word * 4), header[word]);
        return bytes;
    }

    private static int Int(ReadOnlySpan<byte> bytes, int at) =>
        BinaryPrimitives.ReadInt32LittleEndian(bytes[at..]);

    private static byte[] Slice(ReadOnlySpan<byte> file, int at, int length)
    {
        // Bad offsets or lengths are reported as ContentFormatException instead of reaching the
        // span slice below.
        if (at < 0 || length < 0 || at + length > file.Length)
            throw new ContentFormatException($"a save's block at {at} of {length} bytes lies outside the file of {file.Length}");
        return file.Slice(at, length).ToArray();
    }
}
