namespace QUAVIRA.Content.Saves;
/// <summary>
/// A writable, addressable live game: the save file's archive. One file per name, in a stream of a 692-byte header of magic and placements, then the contiguous files.
/// </summary>
public sealed class GameArchive
{
    /// <summary>The stream's header size.</summary>
    public const int HeaderBytes = 692;
    /// <summary>The header's first word.</summary>
    public const int Magic = 0x140;
    /// <summary>The roster, laid after the automap block.</summary>
    public const string RosterFile = "ROSTER.DAT";
    /// <summary>The world, at the front.</summary>
    public const string WorldFile = "D6WORLD.DAT";
    /// <summary>The numbered files.</summary>
    public const int Segments = 16;
    /// <summary>
    /// The present, offset and length tables each hold one word per file. The 16 segments take 64
    /// bytes (32 to 96), the 15 journals take 60 and the 24 shops take 96, so the last shop table
    /// ends at 596 + 96 = 692, the header size.
    /// </summary>
    public const int Journals = 15;
    public const int Shops = 24;

    /// <summary>Word offsets in the header; each numbered table holds one word per file.</summary>
    private const int MagicAt = 0;
    private const int WarshipAt = 4;
    private const int UniqueBitsAt = 8;
    private const int AutomapAt = 12;
    private const int RosterOffsetAt = 16;
    private const int RosterLengthAt = 20;
    private const int WorldOffsetAt = 24;
    private const int WorldLengthAt = 28;
    private const int SegmentPresentAt = 32;
    private const int SegmentOffsetAt = 96;
    private const int SegmentLengthAt = 160;
    private const int JournalPresentAt = 224;
    private const int JournalOffsetAt = 284;
    private const int JournalLengthAt = 344;
    private const int ShopPresentAt = 404;
    private const int ShopOffsetAt = 500;
    private const int ShopLengthAt = 596;

    /// <summary>Every shop file by number: the shop files follow the roster.</summary>
    public static readonly IReadOnlyList<string> ShopFiles = ["D6SMIT00.DAT", "D6SMIT01.DAT", "D6SMIT02.DAT",
        "D6MAGE00.DAT", "D6MAGE01.DAT", "D6MAGE02.DAT", "D6PAWN00.DAT", "D6PAWN01.DAT", "D6PAWN02.DAT", "D6DOJO00.DAT", "D6DOJO01.DAT", "D6DOJO02.DAT",
        "D6YARD00.DAT", "D6YARD01.DAT", "D6YARD02.DAT", "D6TMPL00.DAT", "D6TMPL01.DAT", "D6TMPL02.DAT", "D6HALL00.DAT", "D6HALL01.DAT", "D6HALL02.DAT",
        "D6TVRN00.DAT", "D6TVRN01.DAT", "D6TVRN02.DAT"];

    /// <summary>The game-flag words in the stream header: the warship stage and the unique-item set.</summary>
    public int Warship { get; set; }
    public int UniqueBits { get; set; }
    /// <summary>The automap block: fogged-map masks and marker slates (<see cref="AutomapOf"/>; the block is 8 bytes when nothing is fogged).</summary>
    public byte[] Automap { get; set; } = NoAutomap;

    /// <summary>The block's name field, 32 bytes of NUL-padded ASCII (a 31-character cut).</summary>
    private const int AutomapNameBytes = 32;

    /// <summary>Whether the bytes start with a whole header whose first word is the magic.</summary>
    public static bool IsArchive(ReadOnlySpan<byte> bytes) => bytes.Length >= HeaderBytes && Int(bytes, MagicAt) == Magic;

    /// <summary>A named file's bytes, null when absent; use <see cref="Set"/> to write.</summary>
    public byte[]? File(string name)
    {
        // Names compare case-insensitively, and the stored array itself is returned, so editing it
        // changes the archive.
        return _files.GetValueOrDefault(name);
    }

    /// <summary>Writes a named file, null removing it.</summary>
    public void Set(string name, byte[]? bytes)
    {
        if (bytes is null) _files.Remove(name); else _files[name] = bytes;
    }

    /// <summary>The roster's bytes, null when absent.</summary>
    public byte[]? Roster => File(RosterFile);

    /// <summary>The file name of segment number <paramref name="spoke"/>.</summary>
    public static string SegmentFile(int spoke) => $"D6SEG{spoke:00}.GAM";

    /// <summary>The file name of journal number <paramref name="n"/>.</summary>
    public static string JournalFile(int n) => $"JOURNAL.{n:000}";

    /// <summary>A copy of the archive's file table; the bytes themselves are shared, not copied.</summary>
    public GameArchive Copy()
    {
        // The copy shares Automap and every file array; replace them through Set rather than
        // editing in place, or both archives change.
        var dup = new GameArchive { Warship = Warship, UniqueBits = UniqueBits, Automap = Automap };
        foreach (var (name, bytes) in _files) dup._files[name] = bytes;
        return dup;
    }

    /// <summary>The archive as one stream: the header, then the files.</summary>
    public byte[] Bytes()
    {
        // The header goes out as zeros to hold its place, is filled while the files are written,
        // then is copied over the front. Absent numbered files keep zero flags, offsets and
        // lengths.
        var header = new byte[HeaderBytes];
        using var stream = new MemoryStream();
        stream.Write(header);
        Put(header, MagicAt, Magic);
        Put(header, WarshipAt, Warship);
        Put(header, UniqueBitsAt, UniqueBits);

        // The world sits straight after the header at 692 and always gets an offset, with length 0
        // when absent.
        Put(header, WorldOffsetAt, (int)stream.Position);
        Put(header, WorldLengthAt, Pack(stream, File(WorldFile)));
        for (var n = 0; n < Segments; n++) Present(stream, header, SegmentFile(n), SegmentPresentAt, SegmentOffsetAt, SegmentLengthAt, n);
        for (var n = 0; n < Journals; n++) Present(stream, header, JournalFile(n), JournalPresentAt, JournalOffsetAt, JournalLengthAt, n);

        // The roster must follow the automap block directly, because Parse takes the block as
        // everything from its offset up to the roster's offset.
        Put(header, AutomapAt, (int)stream.Position);
        stream.Write(Automap);
        Put(header, RosterOffsetAt, (int)stream.Position);
        Put(header, RosterLengthAt, Pack(stream, File(RosterFile)));

        for (var n = 0; n < Shops; n++) Present(stream, header, ShopFiles[n], ShopPresentAt, ShopOffsetAt, ShopLengthAt, n);
        var bytes = stream.ToArray();
        header.CopyTo(bytes, 0);
        return bytes;
    }

    /// <summary>Adds one numbered file when present.</summary>
    private void Present(MemoryStream stream, byte[] header, string name, int presentAt, int offsetAt, int lengthAt, int n)
    {
        var bytes = File(name);
        if (bytes is null) return;
        Put(header, presentAt + n * 4, 1);
        Put(header, offsetAt + n * 4, (int)stream.Position);
        Put(header, lengthAt + n * 4, Pack(stream, bytes));
    }

    /// <summary>Writes one file's bytes and returns the length written.</summary>
    private static int Pack(MemoryStream stream, byte[]? bytes)
    {
        stream.Write(bytes ?? []);
        return bytes?.Length ?? 0;
    }

    /// <summary>Reads a stream: every file the header places within it, and the automap block.</summary>
    public static GameArchive Parse(ReadOnlySpan<byte> bytes)
    {
        if (!IsArchive(bytes)) throw new ContentFormatException($"a game archive starts with a {HeaderBytes}-byte header whose first word is {Magic}");
        var dir = new GameArchive { Warship = Int(bytes, WarshipAt), UniqueBits = Int(bytes, UniqueBitsAt) };
        // World and roster have no presence flag, so a zero-length one reads back as absent, while
        // an empty numbered file keeps its flag and survives.
        dir.Take(bytes, WorldFile, Int(bytes, WorldOffsetAt), Int(bytes, WorldLengthAt), Int(bytes, WorldLengthAt) > 0);
        dir.Take(bytes, RosterFile, Int(bytes, RosterOffsetAt), Int(bytes, RosterLengthAt), Int(bytes, RosterLengthAt) > 0);
        for (var n = 0; n < Segments; n++) dir.Numbered(bytes, SegmentFile(n), SegmentPresentAt, SegmentOffsetAt, SegmentLengthAt, n);
        for (var n = 0; n < Journals; n++) dir.Numbered(bytes, JournalFile(n), JournalPresentAt, JournalOffsetAt, JournalLengthAt, n);
        for (var n = 0; n < Shops; n++) dir.Numbered(bytes, ShopFiles[n], ShopPresentAt, ShopOffsetAt, ShopLengthAt, n);
        var automapAt = Int(bytes, AutomapAt);
        var automapEnds = Int(bytes, RosterOffsetAt);
        // A block placed outside the stream leaves the 8-byte empty block.
        if (automapAt >= HeaderBytes && automapEnds >= automapAt && automapEnds <= bytes.Length) dir.Automap = bytes.Slice(automapAt, automapEnds - automapAt).ToArray();
        return dir;
    }

    /// <summary>The archive a save file carries inside itself (<see cref="SaveFile"/>).</summary>
    public static GameArchive OfSave(ReadOnlySpan<byte> save)
    {
        var inside = SaveFile.Parse(save).Archive ?? throw new ContentFormatException("the save's header gives no archive inside the file");
        return Parse(inside);
    }

    /// <summary>Takes one numbered file per the header's presence flag and placement.</summary>
    private void Numbered(ReadOnlySpan<byte> bytes, string name, int presentAt, int offsetAt, int lengthAt, int n)
    {
        Take(bytes, name, Int(bytes, offsetAt + n * 4), Int(bytes, lengthAt + n * 4), Int(bytes, presentAt + n * 4) != 0);
    }

    /// <summary>Stores a file's bytes when it is present and its placement lies within the stream; otherwise the name reads as absent.</summary>
    private void Take(ReadOnlySpan<byte> bytes, string name, int offset, int length, bool present)
    {
        if (present && length >= 0 && offset >= HeaderBytes && offset + length <= bytes.Length) _files[name] = bytes.Slice(offset, length).ToArray();
    }

    /// <summary>The file table: names to each file's bytes.</summary>
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Little-endian words in the stream header.</summary>
    private static int Int(ReadOnlySpan<byte> b, int at) => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b[at..]);

    /// <summary>Writes one little-endian word.</summary>
    private static void Put(byte[] b, int at, int value) => System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at), value);

    /// <summary>The automap block when nothing is fogged: a fogged-map count and a marker count, no map and no marker.</summary>
    public static byte[] NoAutomap => new byte[8];

    /// <summary>Everything fogged and marked, as one block (<see cref="Automap"/>): the masks then the marker slates, each group a count, the file sizes, then each file's name field and bytes.</summary>
    public static byte[] AutomapOf(IReadOnlyList<AutomapFile> fogMasks, IReadOnlyList<AutomapFile> markers)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Each kind is laid out as a count, then each size, then each 32-byte name field with its
        // bytes. Nothing fogged or marked gives 4 + 4 = 8 bytes, the empty block; one 100-byte
        // mask alone gives 4 + 4 + 32 + 100 + 4 = 144.
        foreach (var kind in new[] { fogMasks, markers })
        {
            writer.Write(kind.Count);
            foreach (var file in kind) writer.Write(file.Bytes.Length);
            // The name field goes out as it is, so it must stay 32 bytes for AutomapFiles to read
            // the block back.
            foreach (var file in kind) { writer.Write(file.NameField); writer.Write(file.Bytes); }
        }
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>The automap block read back into its two kinds, fogged maps then markers.</summary>
    public static (List<AutomapFile> FogMasks, List<AutomapFile> Markers) AutomapFiles(byte[] automap)
    {
        // ToArray reads every size before the first file; left lazy, the size reads would
        // interleave with the file reads.
        List<AutomapFile> Kind(ByteReader r) => [.. Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray().Select(size =>   // sizes first, then the files
            { var field = r.ReadBytes(AutomapNameBytes); var end = Array.IndexOf(field, (byte)0);
                // The name stops at the first NUL, or takes all 32 bytes when there is none. The
                // field is kept whole, so a rewrite reproduces its padding.
                return new AutomapFile(System.Text.Encoding.ASCII.GetString(field, 0, end < 0 ? field.Length : end), r.ReadBytes(size)) { NameField = field }; })];
        var r = new ByteReader(automap, "automap");
        // Tuple parts evaluate left to right, so fog masks are read before markers.
        return (Kind(r), Kind(r));
    }

    /// <summary>One file of the automap block: its name and its bytes.</summary>
    public sealed record AutomapFile(string Name, byte[] Bytes)
    {
        /// <summary>The name as the block writes it: NUL-padded ASCII, cut to 31 characters.</summary>
        public byte[] NameField { get; init; } = Field(Name);

        private static byte[] Field(string name)
        {
            var field = new byte[AutomapNameBytes];
            // Cutting at 31 characters leaves at least one trailing NUL. ASCII gives one byte per
            // character, and non-ASCII characters become '?'.
            System.Text.Encoding.ASCII.GetBytes(name).AsSpan(0, Math.Min(name.Length, AutomapNameBytes - 1)).CopyTo(field);
            return field;
        }
    }
}
