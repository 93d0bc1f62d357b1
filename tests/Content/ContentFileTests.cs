/*
 * Each content reader is tested the same way: a small little-endian file is built here with the
 * Bytes helper, parsed, and checked on a few decoded values. The same bytes are then cut short or
 * have one field changed, and the reader must throw ContentFormatException. Offsets that cannot be
 * known until later bytes are laid out are patched in afterwards with PutI32. The journal test
 * swaps the disk for an in-memory store whose unwritten slots read back as zeros.
 */
using System.Numerics;
using System.Text;
using QUAVIRA.Content;
using QUAVIRA.Content.Bsp;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Journal;
using QUAVIRA.Content.Models;
using QUAVIRA.Content.Records;
using QUAVIRA.Content.Saves;
using QUAVIRA.Content.Text;
using Xunit;

namespace QUAVIRA.Tests.Content;

/// <summary>Each reader on a small file written here, and on one it must reject.</summary>
public class ContentFileTests
{
    /// <summary>A little-endian file being written.</summary>
    private sealed class Bytes
    {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _w;
        /// <summary>
        /// BinaryWriter writes every number low byte first, whatever the machine, so these files
        /// are little-endian.
        /// </summary>
        public Bytes() => _w = new BinaryWriter(_stream);
        public int At => (int)_stream.Position;
        public Bytes I32(params int[] values) { foreach (var v in values) _w.Write(v); return this; }
        public Bytes U16(params ushort[] values) { foreach (var v in values) _w.Write(v); return this; }
        public Bytes I16(params short[] values) { foreach (var v in values) _w.Write(v); return this; }
        public Bytes U8(params byte[] values) { _w.Write(values); return this; }
        public Bytes F32(params float[] values) { foreach (var v in values) _w.Write(v); return this; }
        /// <summary>
        /// Latin-1 text zero-padded to a fixed field of size bytes, so a short name still takes its
        /// whole slot.
        /// </summary>
        public Bytes Text(string text, int size) { var b = new byte[size]; Encoding.Latin1.GetBytes(text, b); return U8(b); }
        public Bytes Zeros(int count) => U8(new byte[count]);
        /// <summary>
        /// Overwrites a word at an earlier offset, then puts the position back so later appends
        /// still go on the end.
        /// </summary>
        public Bytes PutI32(int at, int value) { var here = At; _stream.Position = at; _w.Write(value); _stream.Position = here; return this; }
        public byte[] ToArray() => _stream.ToArray();
    }

    [Fact]
    public void A_save_gives_its_description_date_and_walking_order_and_a_cut_one_fails()
    {
        // 21 header words, the 80 + 64 bytes of text at 84, the party state at 228 ending with a
        // zero fountain count 6032 bytes on, and no member and no spoke.
        var save = new Bytes().I32(320, 0, 0, 84, 228).Zeros(16 * 4)
            .Text("By the well", 80).Text("Day 3", 64)
            .I32(-1, 2, 4, 1, 0, 0, 0, 0).Zeros(6032 - 32).ToArray();

        var game = SaveGameReader.Parse(save);

        Assert.Equal("By the well", game.Description);
        Assert.Equal("Day 3", game.DateText);
        Assert.Equal([4, 1], game.PartySlots);
        // Dropping the last byte leaves the party state short of its 6032 bytes, and the message
        // names the byte where reading failed.
        var cut = Assert.Throws<ContentFormatException>(() => SaveGameReader.Parse(save[..^1]));
        Assert.StartsWith("save at byte", cut.Message);
    }

    [Fact]
    public void A_record_file_gives_its_records_from_one_and_a_wrong_size_fails()
    {
        var prop = new Bytes().Text("Barrel", 24).I32(7).I16(3, 0).U8(0, 0, 0, 0)
            .F32(1.5f, 20f).I16(0, 0, 9).Zeros(2).I32(640);
        // The count word and 52 zero bytes take up the same 56 bytes as one record (24 + 4 + 4 + 4
        // + 8 + 6 + 2 + 4), so the Barrel is the second record and is found at index 1.
        var file = new Bytes().I32(1).Zeros(52).U8(prop.ToArray()).ToArray();

        var table = PropDatabase.Parse(file);

        var barrel = Assert.Single(table.Records);
        Assert.Same(barrel, table[1]);
        Assert.Equal(("Barrel", 7, 1.5f, (short)9, 640), (barrel.Name, barrel.Model, barrel.Scale, barrel.Sound, barrel.SoundRadius));
        // 112 bytes less 4 is 108, which is not a whole number of 56-byte records.
        Assert.Throws<ContentFormatException>(() => PropDatabase.Parse(file[..^4]));
    }

    [Fact]
    public void A_string_table_finds_texts_by_id_and_an_offset_outside_fails()
    {
        // The count 2 is followed by id and offset pairs (10, 20) and (20, 25); the texts begin at
        // byte 20, right after these five words, so id 10 reads Quit and id 20 reads Load.
        var file = new Bytes().I32(2, 10, 20, 20, 25).U8("Quit\0Load\0"u8.ToArray()).ToArray();

        var strings = TextReaders.ReadStrings(file);

        Assert.Equal("Load", strings.Text(20));
        Assert.Equal("Quit", strings.Text(10));
        var outside = (byte[])file.Clone();
        // Byte 16 is the low byte of the last word, so Load's offset becomes 30, which is the
        // file's length and outside its bytes.
        outside[16] = 30;
        Assert.Throws<ContentFormatException>(() => TextReaders.ReadStrings(outside));
    }

    [Fact]
    public void An_archive_holds_the_files_its_header_places_and_other_bytes_fail()
    {
        // Segment 3 is placed in the stream; segment 4 is flagged present but runs past its end.
        var stream = new Bytes().I32(GameArchive.Magic).Zeros(GameArchive.HeaderBytes - 4).U8(1, 2, 3, 4, 5)
            .PutI32(32 + 3 * 4, 1).PutI32(96 + 3 * 4, GameArchive.HeaderBytes).PutI32(160 + 3 * 4, 5)
            .PutI32(32 + 4 * 4, 1).PutI32(96 + 4 * 4, GameArchive.HeaderBytes).PutI32(160 + 4 * 4, 6)
            .ToArray();

        var archive = GameArchive.Parse(stream);

        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, archive.File(GameArchive.SegmentFile(3)));
        // Segment 4 asks for six bytes where only five remain, and the archive answers null for
        // that file instead of failing the whole parse.
        Assert.Null(archive.File(GameArchive.SegmentFile(4)));
        // This replaces the first byte of the magic word, so the header no longer matches.
        stream[0] = 0x41;
        Assert.Throws<ContentFormatException>(() => GameArchive.Parse(stream));
    }

    [Fact]
    public void A_bsp_level_gives_its_entities_and_lumps_and_a_broken_record_fails()
    {
        var entities = "{ \"classname\" \"worldspawn\" }\0\0\0\0"u8.ToArray();
        var level = new Bytes().I32(28);
        // The version word and fifteen offset and length pairs make a 124-byte header, so the
        // entities lump starts at 124 and lump 3 (24 bytes, two vertices) follows them.
        for (var lump = 0; lump < 15; lump++)
            level.I32(lump switch { 0 => 124, 3 => 124 + entities.Length, _ => 0 }, lump switch { 0 => entities.Length, 3 => 24, _ => 0 });
        var file = level.U8(entities).F32(1, 2, 3, -4, 5, -6).ToArray();

        var bsp = BspLevel.Parse(file);

        Assert.Equal("worldspawn", Assert.Single(bsp.Entities).ClassName);
        Assert.Equal([new Vector3(1, 2, 3), new Vector3(-4, 5, -6)], bsp.Vertices);
        // Vertex lump of 20 bytes: not a whole number of 12-byte vertices.
        file[4 + 3 * 8 + 4] = 20;
        Assert.Throws<ContentFormatException>(() => BspLevel.Parse(file));
    }

    [Fact]
    public void A_model_decodes_its_vertex_paths_and_a_vertex_count_off_the_paths_fails()
    {
        static byte[] Model(int vertices)
        {
            var m = new Bytes().I32(0x4d44_4c20, 9, 0).U8((byte)ModelPaletteKind.Rgb24).Zeros(768)
                .U16(1).Zeros(256 * 6).U8(0, 1);
            // The third header word is patched with the offset of the bytes written next.
            m.PutI32(8, m.At);
            // The part's first word holds this value, which is the offset just after that word.
            int partAt = m.At + 4;
            m.I32(partAt).Zeros(8).I32(0).I32(0x11, vertices)
                // One level: a corner on vertex 1, one sprite polygon of mesh group 5, masked.
                .I32(1).I16(1, 0, 0).I32(1).U16(0).U8(1, 0).U8(0x45)
                // A blend-control byte, one frame, one path of two vertices.
                .U8(3).U16(1).I32(1).U16(2).I32(9)
                // One frame: a path from (100, 0, -5) by (-1, 2, 0), then its two vectors.
                .I16(100, 0, -5).U8(0xFF, 2, 0).F32(0, 0, 0, 0, 0, 0);
            // The texture count byte, read again as the count of texture extras.
            int textures = m.At;
            // The zero byte is the texture count, and the word eight bytes into the part is
            // patched to point at it.
            return m.U8(0).PutI32(partAt + 8, textures).ToArray();
        }

        var part = Assert.Single(ModelReader.Parse(Model(2)).Parts);

        // The second vertex is the first moved by the step bytes: 0xFF read signed is −1, so (100,
        // 0, −5) + (−1, 2, 0) gives (99, 2, −5).
        Assert.Equal([new ModelVertex(100, 0, -5), new ModelVertex(99, 2, -5)], Assert.Single(part.Frames).Vertices);
        Assert.Equal(1, part.GroupCount);
        var polygon = Assert.Single(Assert.Single(part.Levels).Polygons);
        Assert.Equal((true, 5, PolygonStyle.Masked), (polygon.IsSprite, polygon.MeshGroup, polygon.Style));
        // A part declaring three vertices disagrees with the path's two.
        Assert.Throws<ContentFormatException>(() => ModelReader.Parse(Model(3)));
    }

    [Fact]
    public void An_executable_other_than_the_supported_one_is_refused()
    {
        // 1024 zero bytes match no supported executable.
        var e = Assert.Throws<ContentFormatException>(() => ExeImage.Open(new byte[1024]));
        Assert.Contains("unsupported executable", e.Message);
    }

    /// <summary>A journal store whose slots never written read back as all zeros.</summary>
    private sealed class ZeroedJournals : IJournalStore
    {
        public readonly Dictionary<int, byte[]> Files = [];
        /// <summary>
        /// Each read of an unwritten slot gives a fresh zeroed array the size of the header plus
        /// one block.
        /// </summary>
        public byte[] Read(int slot) => Files.GetValueOrDefault(slot) ?? new byte[JournalState.HeaderBytes + JournalState.BlockBytes];
        public void Write(int slot, byte[] bytes) => Files[slot] = bytes;
    }

    [Fact]
    public void A_journal_slot_never_written_gets_only_the_keys_entered()
    {
        var store = new ZeroedJournals();
        var files = new JournalFiles(new JournalState(), store);
        // The pair (0, 3) ties journal 0 to store slot 3, which is where the test reads the
        // written file back from.
        files.OpenAll([(0, 3)]);

        new JournalEntries(files.State, files).Entry(0, 0, 5, 2, "|Hi"u8.ToArray());
        // Only after the flush does the store hold journal 0's bytes; key 6 was never entered, so
        // it must read as absent.
        files.Flush(0);

        var journal = JournalFile.Parse(store.Files[3]);
        Assert.True(journal.Has(5));
        Assert.False(journal.Has(6));
    }
}
