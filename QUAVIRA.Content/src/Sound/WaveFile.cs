using System.Buffers.Binary;

namespace QUAVIRA.Content.Sound;

/// <summary>
/// A wave file's format, in the order a PCM format chunk lists it.
/// </summary>
/// <param name="Tag">The format tag; 1 is plain PCM, the only kind that is read.</param>
/// <param name="Channels">The channel count, samples interleaved.</param>
/// <param name="SampleRate">Samples a second per channel.</param>
/// <param name="AverageBytesPerSecond">The byte rate the file's play time is measured by.</param>
/// <param name="BitsPerSample">The sample width; 8 and 16 are read.</param>
public readonly record struct WaveFormat(
    int Tag,
    int Channels,
    int SampleRate,
    int AverageBytesPerSecond,
    int BitsPerSample);

/// <summary>
/// A PCM wave file's decoded sound: its format and its samples, 16-bit as stored,
/// 8-bit widened from the file's offset binary.
/// </summary>
/// <param name="Format">The file's format.</param>
/// <param name="Samples">The signed 16-bit samples, interleaved across the channels.</param>
public sealed record WaveSound(WaveFormat Format, short[] Samples)
{
    /// <summary>The file's length in sample frames.</summary>
    public int FrameCount => Samples.Length / Math.Max(1, Format.Channels);
}

/// <summary>
/// Reads a PCM wave file's format and data chunk, the chunks taken in file order.
/// </summary>
public static class WaveFile
{
    private const int RiffHeader = 12;
    private const int ChunkHeader = 8;
    private const int FormatSize = 16;
    private const int Pcm = 1;

    /// <summary>A wave file's format and the data chunk's span in the file.</summary>
    /// <param name="wave">The whole file.</param>
    public static (WaveFormat Format, int DataOffset, int DataSize) Header(ReadOnlySpan<byte> wave)
    {
        // The RIFF size field at bytes 4..7 is not checked.
        if (wave.Length < RiffHeader || !wave[..4].SequenceEqual("RIFF"u8) || !wave[8..12].SequenceEqual("WAVE"u8))
        {
            throw new ContentFormatException("not a RIFF wave file");
        }

        // Tag 0 in the default format tells Read that no format chunk was found.
        WaveFormat format = default;
        int dataOffset = 0;
        int dataSize = 0;
        int position = RiffHeader;
        while (position + ChunkHeader <= wave.Length)
        {
            ReadOnlySpan<byte> tag = wave.Slice(position, 4);
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(wave[(position + 4)..]);
            int offset = position + ChunkHeader;
            // A later fmt chunk replaces an earlier one. Block align at byte 12 is not read.
            if (tag.SequenceEqual("fmt "u8) && offset + FormatSize <= wave.Length)
            {
                ReadOnlySpan<byte> p = wave[offset..];
                format = new WaveFormat(
                    BinaryPrimitives.ReadUInt16LittleEndian(p),
                    BinaryPrimitives.ReadUInt16LittleEndian(p[2..]),
                    (int)BinaryPrimitives.ReadUInt32LittleEndian(p[4..]),
                    (int)BinaryPrimitives.ReadUInt32LittleEndian(p[8..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(p[14..]));
            }
            else if (tag.SequenceEqual("data"u8))
            {
                dataOffset = offset;
                // The size is clipped to the bytes present, so a cut-short data chunk still yields
                // what is there. A later data chunk wins.
                dataSize = (int)Math.Min(length, (uint)(wave.Length - offset));
            }

            // Chunks are padded to even lengths, so 7 becomes 8 and 8 stays 8. Long arithmetic
            // keeps a huge length from wrapping.
            long next = offset + ((long)length + 1 & ~1L);
            // A chunk whose padded end passes the file ends the walk.
            if (next > wave.Length)
            {
                break;
            }

            position = (int)next;
        }

        // Without a data chunk, offset and size are 0, and Read returns no samples.
        return (format, dataOffset, dataSize);
    }

    /// <summary>Decodes a PCM wave file's format and data chunk.</summary>
    /// <param name="wave">The whole file.</param>
    public static WaveSound Read(ReadOnlySpan<byte> wave)
    {
        (WaveFormat format, int dataOffset, int dataSize) = Header(wave);
        // The format tag is checked before the sample width.
        if (format.Tag != Pcm)
        {
            throw new ContentFormatException(
                format.Tag == 0 ? "wave file without a \"fmt \" chunk" : $"wave format {format.Tag} is not PCM");
        }

        ReadOnlySpan<byte> data = wave.Slice(dataOffset, dataSize);
        short[] samples;
        switch (format.BitsPerSample)
        {
            case 8:
                samples = new short[data.Length];
                for (int i = 0; i < samples.Length; i++)
                {
                    // Eight-bit data is offset binary: 128 becomes 0, 0 becomes -32768 and 255
                    // becomes 32512.
                    samples[i] = (short)((data[i] - 128) << 8);
                }

                break;
            case 16:
                // An odd trailing byte is dropped.
                samples = new short[data.Length / 2];
                for (int i = 0; i < samples.Length; i++)
                {
                    samples[i] = BinaryPrimitives.ReadInt16LittleEndian(data[(2 * i)..]);
                }

                break;
            default:
                throw new ContentFormatException($"wave files of {format.BitsPerSample} bits a sample are not read");
        }

        return new WaveSound(format, samples);
    }
}
