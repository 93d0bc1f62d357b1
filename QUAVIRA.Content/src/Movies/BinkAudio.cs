using System.Buffers.Binary;
using System.Numerics;

namespace QUAVIRA.Content.Movies;

/// <summary>Decodes a movie's audio track packet by packet; successive blocks overlap and are blended,
/// so the decoder keeps state between packets.</summary>
public sealed partial class BinkAudio
{
    private const int QuantiserCount = 96;
    private const double QuantiserStep = 0.0664;
    private const int OverlapShare = 16;
    private readonly string _what;
    private readonly int _length;
    private readonly int _overlap;
    private readonly int _overlapBits;
    private readonly int[] _bandEdges;
    private readonly double _scale;
    private readonly double[] _quantisers = new double[QuantiserCount];
    private readonly double[] _real;
    private readonly double[] _imaginary;
    private readonly double[] _cos;
    private readonly double[] _sin;
    private readonly short[] _block;
    private readonly short[] _tail;
    private readonly int _keptBits;
    private bool _first = true;

    public BinkAudio(BinkTrack track, string what)
    {
        _what = what;
        Channels = track.Channels;
        SampleRate = track.SampleRate;
        // For 8-bit tracks the mask clears the low 8 bits of every output sample; -1 keeps all 16.
        _keptBits = track.SixteenBit ? -1 : ~255;
        var band = track.SampleRate * Channels;
        // The base length is divided by 4 before scaling by channels. For 44100 Hz stereo, 8192 /
        // 4 × 2 = 4096.
        _length = (track.SampleRate < 22050 ? 2048 : track.SampleRate < 44100 ? 4096 : 8192) / 4
            * Channels;
        // One sixteenth of a block overlaps the next: 4096 gives 256, and Log2 gives 8. The blend
        // divides by shifting, which is exact for the power-of-two overlaps that one or two
        // channels give.
        _overlap = _length / OverlapShare;
        _overlapBits = BitOperations.Log2((uint)_overlap);
        var half = (band + 1) / 2;
        var rate = 1;
        var critical = CriticalFrequencies;
        // One band more than the critical frequencies below half. For 44100 Hz stereo, half is
        // 44100, all 25 lie below it, and that gives 26 bands.
        var channels = rate + critical.ToArray().Count(f => f < half);
        _bandEdges = new int[channels + 1];
        _bandEdges[0] = 2;
        for (var i = 1; i < channels; i++)
            _bandEdges[i] = critical[i - 1] * _length / half & ~1;
        _bandEdges[channels] = _length;
        _scale = 1 / Math.Sqrt(_length);
        for (var i = 0; i < QuantiserCount; i++)
            _quantisers[i] = Math.Pow(10, i * QuantiserStep) * _scale;
        double[] real = new double[_length], imaginary = new double[_length];
        short[] block = new short[_length], tail = new short[_overlap];
        _real = real;
        _imaginary = imaginary;
        _block = block;
        _tail = tail;
        imaginary = new double[_length / 2];
        real = new double[_length / 2];
        _cos = imaginary;
        _sin = real;
        for (var i = 0; i < _length / 2; i++)
            (_sin[i], _cos[i]) = Math.SinCos(-2 * Math.PI * i / _length);
    }

    public int Channels { get; }
    public int SampleRate { get; }

    /// <summary>The samples a packet's audio plays, interleaved.</summary>
    public short[] Decode(ReadOnlySpan<byte> packet)
    {
        // Too short to hold the leading count, so the packet decodes to no samples.
        if (packet.Length < 4)
            return [];
        var length = BinaryPrimitives.ReadInt32LittleEndian(packet) / 2;
        if (length < 0)
            throw new ContentFormatException(_what + ": the packet's sample count is negative");
        // Starts at no more than one block, so a large count in the header allocates nothing up
        // front.
        var samples = new short[Math.Min(length, _length)];
        var bits = new BinkBits(packet[4..], _what);
        // Each block contributes length − overlap new samples: 4096 − 256 = 3840.
        var step = _length - _overlap;
        var position = 0;
        while (position < length)
        {
            ReadBlock(ref bits);
            Transform();
            for (var i = 0; i < _length; i++)
                _block[i] = (short)Math.Clamp(Math.Round(_real[i], MidpointRounding.AwayFromZero),
                    short.MinValue, short.MaxValue);
            if (!_first)
            {
                for (var i = 0; i < _overlap; i++)
                    _block[i] = (short)((_tail[i] * (_overlap - i) >> _overlapBits) + (_block[i] * i >> _overlapBits));
            }
            _first = false;
            // The block's last overlap samples are never output here. They are kept to blend into
            // the next block.
            Array.Copy(_block, step, _tail, 0, _overlap);
            var take = Math.Min(step, length - position);
            if (position + take > samples.Length)
            {
                // Doubles the buffer, capped at the header's count. Long arithmetic avoids
                // overflow.
                Array.Resize(ref samples,
                    (int)Math.Min(length, Math.Max((long)samples.Length * 2, (long)position + take)));
            }
            for (var i = 0; i < take; i++)
                samples[position + i] = (short)(_block[i] & _keptBits);
            position += step;
        }
        return samples;
    }

    private static ReadOnlySpan<int> CriticalFrequencies =>
        [
            100, 200, 300, 400, 510, 630, 770, 920, 1080, 1270, 1480, 1720, 2000, 2320, 2700,
            3150, 3700, 4400, 5300, 6400, 7700, 9500, 12000, 15500, 24500
        ];

    private static ReadOnlySpan<byte> GroupLengths => [2, 3, 4, 5, 6, 8, 9, 10, 11, 12, 13, 14, 15, 16, 32, 64];

    private static double ReadFloat(ref BinkBits bits)
    {
        var exponent = (int)bits.Read(5);
        // The value is a 23-bit mantissa × 2^(exponent − 23); exponent 23 with mantissa 5 gives 5.
        var value = Math.ScaleB(bits.Read(23), exponent - 23);
        return bits.ReadBit() ? -value : value;
    }

    /// <summary>Reads one block's spectrum and lays it out for <see cref="Transform"/>. The block
    /// holds the lowest and the middle frequency, both real, then one quantiser a band, then the
    /// real and imaginary parts of the frequencies between, in runs. The frequencies above the
    /// middle mirror those below it, so what the transform gives is real.</summary>
    private void ReadBlock(ref BinkBits bits)
    {
        var lowest = ReadFloat(ref bits) * _scale;
        var middle = ReadFloat(ref bits) * _scale;
        // A quantiser byte past the table's end takes its last entry.
        Span<double> quantisers = stackalloc double[_bandEdges.Length - 1];
        for (var i = 0; i < quantisers.Length; i++)
            quantisers[i] = _quantisers[Math.Min((int)bits.Read(8), QuantiserCount - 1)];
        // The coefficients are read into _real in file order: 2k and 2k + 1 are frequency k's
        // real and imaginary parts.
        var band = 0;
        var quantiser = quantisers[0];
        var at = 2;
        while (at < _length)
        {
            // A run is 8 coefficients, or 8 times a group length when its first bit is set.
            var end = Math.Min(_length, at + 8 * (bits.ReadBit() ? GroupLengths[(int)bits.Read(4)] : 1));
            var width = (int)bits.Read(4);
            if (width == 0)
            {
                // A run of width 0 is all zeros; the quantiser still moves on to the band the run
                // ends in.
                Array.Clear(_real, at, end - at);
                at = end;
                while (_bandEdges[band] < at)
                    quantiser = quantisers[band++];
                continue;
            }
            for (; at < end; at++)
            {
                if (_bandEdges[band] == at)
                    quantiser = quantisers[band++];
                var value = (int)bits.Read(width);
                // A value other than zero is followed by its sign bit, set for negative.
                _real[at] = value == 0 ? 0 : bits.ReadBit() ? -quantiser * value : quantiser * value;
            }
        }
        bits.AlignToWord();

        // Frequency k goes to k and its mirror, conjugated, to length − k. Going up, k is written
        // only after 2k and 2k + 1 have been read.
        var half = _length / 2;
        for (var k = 1; k < half; k++)
        {
            _imaginary[k] = _real[2 * k + 1];
            _real[k] = _real[2 * k];
        }
        for (var k = 1; k < half; k++)
        {
            _real[_length - k] = _real[k];
            _imaginary[_length - k] = -_imaginary[k];
        }
        (_real[0], _imaginary[0]) = (lowest, 0);
        (_real[half], _imaginary[half]) = (middle, 0);
    }

    private void Transform()
    {
        // Bit-reversal permutation. j steps as the reversed counter of i, and the swap happens
        // only when i < j so each pair swaps once.
        var i = 1;
        var j = 0;
        int h, b;
        while (i < _length)
        {
            h = _length >> 1;
            while ((j & h) != 0)
            {
                j &= ~h;
                h >>= 1;
            }
            j |= h;
            if (i >= j)
            {
                i++;
                continue;
            }
            (_real[i], _real[j]) = (_real[j], _real[i]);
            (_imaginary[i], _imaginary[j]) = (_imaginary[j], _imaginary[i]);
            i++;
        }
        // Radix-2 butterflies. A stage of span l takes every (length / l)-th table entry, which
        // needs length to be a power of two.
        for (var l = 2; l <= _length; l <<= 1)
        {
            h = l >> 1;
            b = _length / l;
            for (var r = 0; r < _length; r += l)
            {
                for (var s = 0; s < h; s++)
                {
                    var c1 = r + s;
                    var c2 = r + s + h;
                    var cos = _cos[s * b];
                    var sin = _sin[s * b];
                    var tr = _real[c2] * cos - _imaginary[c2] * sin;
                    var ti = _real[c2] * sin + _imaginary[c2] * cos;
                    _real[c2] = _real[c1] - tr;
                    _imaginary[c2] = _imaginary[c1] - ti;
                    _real[c1] = _real[c1] + tr;
                    _imaginary[c1] = _imaginary[c1] + ti;
                }
            }
        }
    }
}

/// <summary>Reads a Bink bitstream: values LSB first.</summary>
internal ref struct BinkBits(ReadOnlySpan<byte> data, string what)
{
    private readonly ReadOnlySpan<byte> _data = data;
    private readonly string _what = what;
    private long _position;

    public readonly long Left => (long)_data.Length * 8 - _position;

    public uint Read(int count)
    {
        var value = Peek(count);
        Skip(count);
        return value;
    }

    public bool ReadBit() => Read(1) != 0;

    public readonly uint Peek(int count)
    {
        var at = (int)(_position >> 3);
        ulong held;
        // Fast path reads 8 bytes at once. Near the end the remaining bytes are assembled
        // little-endian, with missing bytes read as zero.
        if (at + 8 <= _data.Length)
        {
            held = BinaryPrimitives.ReadUInt64LittleEndian(_data[at..]);
        }
        else
        {
            held = 0;
            for (var i = _data.Length - 1; i >= at; i--)
                held = (held << 8) | _data[i];
        }
        // Shifting off at most 7 bits leaves 57 valid bits, enough for any count up to 32.
        return (uint)((held >> (int)(_position & 7)) & ((1UL << count) - 1));
    }

    public void Skip(int count)
    {
        _position += count;
        // Peeking past the end yields zero bits. The overrun is reported only when the position
        // moves past the end.
        if (_position > (long)_data.Length * 8)
            throw new ContentFormatException(_what + ": the packet's bits run out");
    }

    /// <summary>Moves to the next 32-bit boundary, but not past the end of the data.</summary>
    public void AlignToWord() => _position = Math.Min((_position + 31) & ~31L, (long)_data.Length * 8);
}
