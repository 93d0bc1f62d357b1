using System.Buffers.Binary;

namespace QUAVIRA.Content.Movies;

/// <summary>A revision i Bink 1 movie without alpha or scaling — everything the game's <c>.bik</c> files are</summary>
public sealed class BinkFile : IDisposable
{
    private const int HeadBytes = 11 * 4;                           // eleven words, up to the tracks' own
    private const uint Signature = 0x69_4B_49_42;                   // "BIKi": RAD's version 1, revision i
    private const int MaxTracks = 256;
    private const ushort DctSound = 0x1000;                         // a track's flags
    private const ushort StereoSound = 0x2000;
    private const ushort SixteenBitSound = 0x4000;

    private readonly Stream _stream;
    private readonly uint[] _offsets;
    private readonly byte[] _frame;                                 // as large as the largest frame, reused frame by frame

    /// <summary>
    /// The head's words are 2 for the frame count, 5 and 6 for width and height, and 7 and 8 for
    /// the rate.
    /// </summary>
    private BinkFile(Stream stream, string what, ReadOnlySpan<byte> head, BinkTrack[] tracks, uint[] offsets)
    {
        (_stream, What, FrameCount, Width, Height, RateDividend, RateDivider, Tracks, _offsets) =
            (stream, what, BinaryPrimitives.ReadInt32LittleEndian(head[(2 * 4)..]), BinaryPrimitives.ReadInt32LittleEndian(head[(5 * 4)..]),
             BinaryPrimitives.ReadInt32LittleEndian(head[(6 * 4)..]), BinaryPrimitives.ReadInt32LittleEndian(head[(7 * 4)..]),
             BinaryPrimitives.ReadInt32LittleEndian(head[(8 * 4)..]), tracks, offsets);
        // With their key bits masked the offsets never go backwards, so each difference is a
        // frame's length. The frames + 1 offsets give the last frame its end.
        var largest = 0u;
        for (var i = 0; i < FrameCount; i++)
        {
            largest = Math.Max(largest, Start(i + 1) - Start(i));
        }
        _frame = new byte[(int)largest];
    }

    /// <summary>What the content is about, for its errors to be about</summary>
    public string What { get; }
    /// <summary>The movie's width and height</summary>
    public int Width { get; }
    /// <inheritdoc cref="Width"/>
    public int Height { get; }
    /// <summary>The number of its frames</summary>
    public int FrameCount { get; }
    /// <summary>Its frame rate: this over <see cref="RateDivider"/> frames a second</summary>
    public int RateDividend { get; }
    /// <inheritdoc cref="RateDividend"/>
    public int RateDivider { get; }
    /// <summary>Its sound tracks' heads: <see cref="BinkFrame.Sound"/> has one packet a track</summary>
    public IReadOnlyList<BinkTrack> Tracks { get; }

    /// <summary>Reads a movie's head and its tracks' and frames'; the stream is disposed if it is not such a movie</summary>
    public static BinkFile Open(Stream stream, string what)
    {
        // Only a format error disposes the stream; any other exception leaves it with the caller.
        try
        {
            return ReadHead(stream, what);
        }
        catch (ContentFormatException)
        {
            stream.Dispose();
            throw;
        }
    }

    private static BinkFile ReadHead(Stream stream, string what)
    {
        Span<byte> head = stackalloc byte[HeadBytes];
        Fill(stream, head, what);
        var frames = BinaryPrimitives.ReadInt32LittleEndian(head[(2 * 4)..]);
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(head[(9 * 4)..]);
        var tracks = BinaryPrimitives.ReadInt32LittleEndian(head[(10 * 4)..]);
        // Word 9 must be zero, since any flag means alpha or scaling. At most 256 tracks are
        // allowed.
        if (BinaryPrimitives.ReadUInt32LittleEndian(head) != Signature || flags != 0 || frames <= 0 || tracks is < 0 or > MaxTracks)
        {
            throw new ContentFormatException($"{what}: not a Bink 1 revision i movie without alpha or scaling (flags {flags:X}, {frames} frames)");
        }
        // After the head come three words for each track, then frames + 1 offsets. For example, 2
        // tracks and 100 frames take 24 + 404 = 428 bytes. The sum is done in long so a huge frame
        // count cannot overflow it.
        var restBytes = ((long)tracks * 12) + (((long)frames + 1) * 4);
        // Stream.Length needs a seekable stream, as ReadFrame's Seek does.
        if (restBytes > stream.Length - stream.Position || restBytes > Array.MaxLength)
        {
            throw new ContentFormatException($"{what}: the file ends inside its head ({frames} frames, {tracks} tracks)");
        }
        var rest = new byte[(int)restBytes];
        Fill(stream, rest, what);
        var sound = new BinkTrack[tracks];
        for (var i = 0; i < tracks; i++)
        {
            // A track's second word holds its rate in the low half and its flags in the high half.
            var fl = BinaryPrimitives.ReadUInt16LittleEndian(rest.AsSpan((tracks * 4) + (i * 4) + 2));
            if (((uint)fl & DctSound) != 0)
            {
                throw new ContentFormatException($"{what}: sound track {i} is of the DCT kind, which the game's movies do not use");
            }
            // A track's first word holds its largest packet size in the low half, and its third
            // word holds its id.
            sound[i] = new BinkTrack(
                BinaryPrimitives.ReadUInt16LittleEndian(rest.AsSpan((tracks * 4) + (i * 4))),
                (fl & StereoSound) != 0, (fl & SixteenBitSound) != 0,
                BinaryPrimitives.ReadUInt32LittleEndian(rest.AsSpan((tracks * 8) + (i * 4))),
                BinaryPrimitives.ReadUInt16LittleEndian(rest.AsSpan(i * 4)));
        }
        var offsets = new uint[frames + 1];
        for (var i = 0; i <= frames; i++)
        {
            offsets[i] = BinaryPrimitives.ReadUInt32LittleEndian(rest.AsSpan((tracks * 12) + (i * 4)));
            // Offsets are compared without the key bit, which is not part of the position.
            if (i > 0 && (offsets[i] & ~1u) < (offsets[i - 1] & ~1u))
            {                                                       // the offsets must not go backwards
                throw new ContentFormatException($"{what}: frame {i} starts before frame {i - 1}");
            }
        }
        if ((offsets[frames] & ~1u) > stream.Length)
        {                                                           // nor run past the file's end
            throw new ContentFormatException($"{what}: its frames run past the file's end");
        }
        return new BinkFile(stream, what, head, sound, offsets);
    }

    /// <summary>Whether the frame is a key frame, by the low bit of its offset</summary>
    public bool IsKeyFrame(int frame) => (_offsets[frame] & 1) != 0;

    /// <summary>Reads one frame: its sound packets, one a track, and its picture bits</summary>
    public BinkFrame ReadFrame(int frame)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frame);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frame, FrameCount);
        var length = (int)(Start(frame + 1) - Start(frame));
        _stream.Seek(Start(frame), SeekOrigin.Begin);
        // This overwrites the buffer that the previous frame's memory points into.
        Fill(_stream, _frame.AsSpan(0, length), What);
        var packets = new ReadOnlyMemory<byte>[Tracks.Count];
        var at = 0;
        for (var i = 0; i < packets.Length; i++)
        {
            // Each packet is a four-byte little-endian size followed by that many bytes. The size
            // does not count its own four bytes.
            var size = at + 4 <= length ? BinaryPrimitives.ReadInt32LittleEndian(_frame.AsSpan(at)) : -1;
            if (size < 0 || at + 4 + size > length)
            {
                throw new ContentFormatException($"{What}: frame {frame}'s sound packet {i} runs past the frame");
            }
            packets[i] = _frame.AsMemory(at + 4, size);
            at += 4 + size;
        }
        // Whatever follows the packets is the picture, which may be empty.
        return new BinkFrame(packets, _frame.AsMemory(at, length - at));
    }

    public void Dispose() => _stream.Dispose();

    /// <summary>A frame's offset, without its key frame bit</summary>
    private uint Start(int frame) => _offsets[frame] & ~1u;

    /// <summary>Fills the span from the stream, or says the file ends too soon</summary>
    private static void Fill(Stream stream, Span<byte> into, string what)
    {
        try
        {
            stream.ReadExactly(into);
        }
        catch (EndOfStreamException)
        {
            throw new ContentFormatException($"{what}: the file ends inside its head or a frame");
        }
    }
}

/// <summary>One frame, borrowed off its file's one buffer: only good to the next <see cref="BinkFile.ReadFrame"/></summary>
/// <param name="Sound">Its sound packets, one a track</param>
/// <param name="Picture">Its picture bits, everything after the packets</param>
public readonly record struct BinkFrame(IReadOnlyList<ReadOnlyMemory<byte>> Sound, ReadOnlyMemory<byte> Picture);

/// <summary>One of a movie's sound tracks' heads, as stored: rate in Hz, its flags, its id and the size of its largest packet</summary>
public readonly record struct BinkTrack(int SampleRate, bool Stereo, bool SixteenBit, uint Id, int LargestPacketBytes)
{
    /// <summary>1 for mono, 2 for stereo</summary>
    public int Channels => Stereo ? 2 : 1;
}
