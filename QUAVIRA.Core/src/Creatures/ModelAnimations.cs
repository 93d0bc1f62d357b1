using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Creatures;

// ModelClassInit reads each animation record to find out which frame-mark file parts the
// sequence spans, then flags the sequence loaded only if every one of those parts was loaded.
// The allocator's copies and splits do not read frame data, so each adds its flag directly.
public sealed class ModelAnimations
{
    public const int Count = 256;

    // The fixed 512 by 8 bit table behind the frame-mark class. Frames past it cannot be recorded.
    private const int FrameMarks = 4096;

    private readonly AnimationSequence[] _sequences;
    /// <summary>
    /// One bit per sequence, 256 / 8 = 32 bytes; sequence 10 lives in byte 1, bit 2.
    /// </summary>
    private readonly byte[] _loaded = new byte[Count / 8];

    public ModelAnimations(IReadOnlyList<AnimationSequence> read)
    {
        _sequences = new AnimationSequence[Count];
        // Slots past the end of read stay default, and entries past 256 are ignored.
        for (int animation = 0; animation < Count && animation < read.Count; animation++)
            _sequences[animation] = read[animation];
    }

    // A memory image carries its loaded flags across.
    public ModelAnimations(IReadOnlyList<AnimationSequence> read, ReadOnlySpan<byte> loadedBits)
        : this(read) => loadedBits[..(Count / 8)].CopyTo(_loaded);

    public IReadOnlyList<AnimationSequence> Sequences => _sequences;

    public ReadOnlySpan<byte> LoadedBits => _loaded;

    /// <summary>
    /// An index outside 0-255 reads as not loaded instead of throwing.
    /// </summary>
    public bool IsLoaded(int seq) => seq >= 0 && seq < Count && (_loaded[seq >> 3] & (1 << (seq & 7))) != 0;

    private void MarkLoaded(int seq) => _loaded[seq >> 3] |= (byte)(1 << (seq & 7));

    // Every flag is cleared and then raised again for each non-empty sequence whose frames were
    // all read.
    //
    // When filtered, a sequence whose data set is empty contributes no frames.
    public void Read(ReadOnlySpan<byte> dataSets, bool filtered)
    {
        var present = new bool[FrameMarks];
        // Frame 0 always counts as present, whatever the data sets say.
        present[0] = true;
        for (int animation = 0; animation < Count; animation++)
        {
            // dataSets is only indexed when filtered is set, and then it needs at least 256
            // entries.
            if (filtered && dataSets[animation] == 0) continue;

            var (lo, hi) = Ends(_sequences[animation]);
            for (int f = lo; f <= hi; f++)
                present[Frame(f)] = true;
        }

        Array.Clear(_loaded);
        for (int animation = 0; animation < Count; animation++)
        {
            var s = _sequences[animation];
            // An all-zero sequence is empty and is never flagged, even though frame 0 is present.
            if (s.First == 0 && s.Last == 0) continue;

            var (lo, hi) = Ends(s);
            bool loaded = true;
            for (int f = lo; f <= hi; f++)
                loaded &= present[Frame(f)];
            if (loaded) MarkLoaded(animation);
        }
    }

    /// <summary>
    /// A sequence stored backwards (First &gt; Last) is scanned from its low end.
    /// </summary>
    private static (int Lo, int Hi) Ends(AnimationSequence s) => s.First > s.Last
        ? (s.Last, s.First)
        : (s.First, s.Last);

    // A frame past the table cannot be recorded, so it aborts the build rather than leaving the
    // frame false.
    private static int Frame(int f)
    {
        if (f >= FrameMarks) throw new InvalidOperationException($"frame {f} is past the reader's {FrameMarks} frame marks");
        return f;
    }

    public void Copy(int seq, int from)
    {
        _sequences[seq] = _sequences[from];
        // The flag is raised whether or not the source was loaded.
        MarkLoaded(seq);
    }

    // Split(to, from, start_offset, length) from WW_fight.tek: length == -1 keeps the source's
    // last frame, start == -1 keeps the destination's first. The source does not have to be
    // loaded; the routine copies whatever bytes the sequence holds.
    public void Split(int seq, int from, int start, int count)
    {
        // For example, a source spanning 100-130 with start 5 and count 15 gives 105-119.
        ushort first = start != -1
            ? (ushort)(_sequences[from].First + start)
            : _sequences[seq].First;
        ushort last = count == -1
            ? _sequences[from].Last
            : (ushort)(first + count - 1);
        // The action word is reset to 0.
        _sequences[seq] = new AnimationSequence(first, last, 0);
        MarkLoaded(seq);
    }

    public void Make(int seq, int from, int count)
    {
        ushort first = _sequences[from].First;
        _sequences[seq] = new AnimationSequence(first, (ushort)(first + count - 1), 0);
        MarkLoaded(seq);
    }

    /// <summary>
    /// Only the words given are replaced, and the loaded flag is left as it was.
    /// </summary>
    public void SetWords(int seq, ushort? first = null, ushort? last = null, ushort? action = null)
    {
        var s = _sequences[seq];
        _sequences[seq] = new AnimationSequence(first ?? s.First, last ?? s.Last, action ?? s.Action);
    }
}
