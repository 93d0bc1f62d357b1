/*
 * Records sessions with SessionRecorder and reads them back, checking that the header, the stored
 * save and settings files and the tape's entries survive ToBytes and Read. Session builds one
 * fixed recording: a first walk from a save with loading shown, a clock reading, three frames each
 * followed by an output hash, and a note, then a second walk with no save and one frame.
 * TapeWriter.Unpack turns the tape into raw bytes before TapeReader parses them into entries. The
 * other tests cut, corrupt or relabel that data to see which damage is tolerated and which is
 * refused.
 */
using System.IO.Compression;
using System.Text;
using QUAVIRA.Game;
using QUAVIRA.HostApi;
using QUAVIRA.Recording;
using Xunit;

namespace QUAVIRA.Tests.Recording;

public class TapeTests
{
    const string Settings = "{\"display\":{}}";

    /// <summary>
    /// Only the frame number, mouse x and typed keys vary; the pointer is always none.
    /// </summary>
    static FrameInput Frame(uint number, short mouseX, string typed = "") =>
        new(number, 16, 0, mouseX, 0, -1) { Typed = TypedKeys.Of(typed), Pointer = PointerButtons.None };

    /// <summary>A session of two walks, with a save, a clock value, typed keys and a note, as its recording.</summary>
    static SessionRecording Session(out FrameInput[] frames)
    {
        var recorder = new SessionRecorder("tests", "abc123");
        var clock = recorder.Clock(() => 77u);
        frames = [Frame(0, 5), Frame(1, 5, "ab"), Frame(7, -3), Frame(0, 9)];
        recorder.FromSave([1, 2, 3]);
        recorder.WalkBegan(Settings, showsLoading: true);
        // The clock is read once, which puts a single ClockEntry of 77 between the walk start and
        // the first frame.
        clock();
        // The first three frames go to the first walk, each paired with hash 11, 22 and 33 in
        // turn.
        foreach (var (input, hash) in frames[..3].Zip(new ulong[] { 11, 22, 33 }))
        {
            recorder.Input(in input);
            recorder.Output(hash);
        }
        recorder.Note("walk-ended");
        // The second walk measures its first frame from the start again.
        recorder.WalkBegan(Settings, showsLoading: false);
        recorder.Input(in frames[3]);
        return recorder.Snapshot();
    }

    [Fact]
    public void What_is_recorded_reads_back_the_same()
    {
        var written = Session(out var frames);

        // Read parses the packed recording; the tape inside it is then unpacked and enumerated
        // into entries.
        var read = SessionRecording.Read(written.ToBytes());
        var entries = TapeReader.Read(TapeWriter.Unpack(read.Tape)).ToList();

        Assert.Equal(written.Header, read.Header);
        Assert.Equal(2, read.Header.Walks);
        // The save from FromSave is kept as walk/1.sav, and each WalkBegan keeps its settings as
        // settings/N.json, N counting walks from 1; the second walk, with no save, names an empty
        // save path.
        Assert.Equal(new byte[] { 1, 2, 3 }, read.Files["walk/1.sav"]);
        Assert.Equal(Settings, Encoding.UTF8.GetString(read.Files["settings/2.json"]));
        Assert.Equal<TapeEntry>(
        [
            new WalkStartEntry("walk/1.sav", "settings/1.json", true),
            new ClockEntry(77),
            new FrameEntry(frames[0]), new FrameEntry(frames[1]), new FrameEntry(frames[2]),
            new NoteEntry("walk-ended"),
            new WalkStartEntry("", "settings/2.json", false),
            new FrameEntry(frames[3]),
        ], entries);
        // Entry 3 is the second frame, after the walk start and the clock entry.
        Assert.Equal("ab", Encoding.ASCII.GetString(((FrameEntry)entries[3]).Input.Typed.ToArray()));
    }

    [Fact]
    public void A_walk_in_progress_is_closed_with_a_checkpoint_of_its_digest()
    {
        var recorder = new SessionRecorder("tests", "abc123");
        recorder.WalkBegan(Settings, showsLoading: false);
        // The starting value the running digest is folded from, matched by the recorder's own.
        var digest = 14695981039346656037ul;
        foreach (var hash in new ulong[] { 5, 6 })
        {
            recorder.Input(Frame(0, 0));
            recorder.Output(hash);
            digest = FrameHasher.Combine(digest, hash);
        }

        var entries = TapeReader.Read(TapeWriter.Unpack(recorder.Snapshot().Tape)).ToList();

        // Snapshot closes the open walk with a checkpoint of its frame count, 2, and the digest of
        // hashes 5 then 6.
        Assert.Equal(new CheckpointEntry(2, digest), entries[^1]);
    }

    [Fact]
    public void A_tape_cut_short_gives_the_entries_it_holds_whole()
    {
        var raw = TapeWriter.Unpack(Session(out _).Tape);
        var whole = TapeReader.Read(raw).ToList();

        // The last entry loses its last byte.
        var cut = TapeReader.Read(raw[..^1]).ToList();

        // Losing the final byte drops only the last entry; every earlier entry is still yielded.
        Assert.Equal(whole[..^1], cut);
    }

    [Fact]
    public void A_tape_entry_of_an_unknown_kind_is_refused()
    {
        var raw = TapeWriter.Unpack(Session(out _).Tape);
        // The first raw byte is the first entry's kind, so 42 makes that entry unknown.
        raw[0] = 42;

        // ToList makes the entries be read inside the lambda, in case Read yields them lazily.
        var failure = Assert.Throws<InvalidDataException>(() => TapeReader.Read(raw).ToList());

        Assert.Contains("tape entry kind 42", failure.Message);
    }

    [Fact]
    public void A_recording_of_another_format_is_refused()
    {
        var bytes = Session(out _).ToBytes();
        using var stream = new MemoryStream();
        stream.Write(bytes);
        // leaveOpen keeps the stream usable after the archive is disposed, which writes the change
        // into it.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, leaveOpen: true))
        {
            // The header is replaced rather than edited, holding only a format number of 2.
            zip.GetEntry("recording.json")!.Delete();
            using var header = new StreamWriter(zip.CreateEntry("recording.json").Open());
            header.Write("{\"format\": 2}");
        }

        var failure = Assert.Throws<InvalidDataException>(() => SessionRecording.Read(stream.ToArray()));

        Assert.Contains("recording format 2", failure.Message);
    }
}
