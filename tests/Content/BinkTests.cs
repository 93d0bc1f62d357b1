using System.Buffers.Binary;
using QUAVIRA.Content;
using QUAVIRA.Content.Movies;
using Xunit;

namespace QUAVIRA.Tests.Content;

/// <summary>A movie's head and frames, and a sound packet decoded, on bytes made here.</summary>
public class BinkTests
{
    private static byte[] Movie(string signature)
    {
        // 11 head words, the one track's three words, then two frame offsets: frame 0 is a key
        // frame at 64 and ends at 74.
        int[] words = [0, 0, 1, 9, 1, 320, 200, 30, 1, 0, 1, 0, 0x4000_AC44, 7, 64 | 1, 74];
        var file = new byte[74];
        for (var i = 0; i < words.Length; i++)
            BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(4 * i), words[i]);
        "BIK"u8.CopyTo(file);
        file[3] = (byte)signature[3];
        // The sound packet of two bytes, then four bytes of picture.
        byte[] frame = [2, 0, 0, 0, 9, 9, 5, 5, 5, 5];
        frame.CopyTo(file, 64);
        return file;
    }

    [Fact]
    public void A_movie_gives_its_head_tracks_and_frames_and_another_kind_fails()
    {
        using var movie = BinkFile.Open(new MemoryStream(Movie("BIKi")), "intro.bik");

        Assert.Equal((320, 200, 30, 1), (movie.Width, movie.Height, movie.RateDividend, movie.RateDivider));
        Assert.Equal(new BinkTrack(44100, false, true, 7, 0), Assert.Single(movie.Tracks));
        Assert.True(movie.IsKeyFrame(0));
        var frame = movie.ReadFrame(0);
        Assert.Equal(new byte[] { 9, 9 }, Assert.Single(frame.Sound).ToArray());
        Assert.Equal(new byte[] { 5, 5, 5, 5 }, frame.Picture.ToArray());
        Assert.Throws<ContentFormatException>(() => BinkFile.Open(new MemoryStream(Movie("BIKb")), "intro.bik"));
    }

    /// <summary>Bits written lowest first, as the packets hold them.</summary>
    private sealed class Bits
    {
        private readonly List<bool> _bits = [];
        public Bits Put(uint value, int count) { for (var i = 0; i < count; i++) _bits.Add((value >> i & 1) != 0); return this; }
        public byte[] Packet(int samples)
        {
            var packet = new byte[4 + (_bits.Count + 31) / 32 * 4];
            BinaryPrimitives.WriteInt32LittleEndian(packet, samples * 2);
            for (var i = 0; i < _bits.Count; i++)
                if (_bits[i]) packet[4 + i / 8] |= (byte)(1 << i % 8);
            return packet;
        }
    }

    [Fact]
    public void A_sound_packet_decodes_its_block_and_one_whose_bits_run_out_fails()
    {
        // Mono 44100 Hz blocks are 2048 long and have 25 bands. The lowest frequency is 45255 and
        // the middle one 4525, each scaled by 1 / √2048 to about 1000 and 100; frequency 1's real
        // part is −1000 at quantiser 0 (the same scale), its imaginary part 0, and the rest are
        // zero in four runs of 512.
        var bits = new Bits().Put(23, 5).Put(45255, 23).Put(0, 1).Put(23, 5).Put(4525, 23).Put(0, 1);
        for (var band = 0; band < 25; band++) bits.Put(0, 8);
        bits.Put(0, 1).Put(10, 4).Put(1000, 10).Put(1, 1);
        for (var i = 3; i < 10; i++) bits.Put(0, 10);
        for (var run = 0; run < 4; run++) bits.Put(1, 1).Put(15, 4).Put(0, 4);

        var audio = new BinkAudio(new BinkTrack(44100, false, true, 0, 0), "intro.bik");
        var samples = audio.Decode(bits.Packet(4));

        // About 1000 − 2 × 1000 / √2048 × cos(2πn / 2048) ± 100.
        Assert.Equal([1056, 856, 1056, 856], samples.Select(s => (int)s));
        var cut = bits.Packet(4)[..12];
        Assert.Throws<ContentFormatException>(() => new BinkAudio(new BinkTrack(44100, false, true, 0, 0), "intro.bik").Decode(cut));
    }
}
