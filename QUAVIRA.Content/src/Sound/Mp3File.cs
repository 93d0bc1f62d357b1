using System.Buffers.Binary;

namespace QUAVIRA.Content.Sound;

/// <summary>
/// Scripted .mp3 narration's playing time: the sum of the file's frames' sample
/// counts over their sample rate in milliseconds. Frames are searched byte by
/// byte after any leading ID3v2 tag; a frame of another sample rate than the
/// first one found is skipped.
/// </summary>
public static class Mp3File
{
    private const int HeaderSize = 4;
    private const int Id3HeaderSize = 10;
    private const int MsPerSecond = 1000;

    /// <summary>
    /// The bitrates in kilobits a second, fifteen to a column.
    /// </summary>
    private const int BitrateRow = 15;

    /// <summary>
    /// An entry is found at column * 15 + bitrate index; index 0 and 15 never reach the table.
    /// </summary>
    private static ReadOnlySpan<short> Bitrates => [
        0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448,
        0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384,
        0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320,
        0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256,
        0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];

    /// <summary>
    /// The MPEG-1 sample rates in hertz, halved and quartered per version.
    /// </summary>
    private static ReadOnlySpan<int> Mpeg1Rates => [44100, 48000, 32000];

    /// <summary>The file's scripted playback time in milliseconds.</summary>
    /// <param name="file">The whole file.</param>
    public static int PlayMs(ReadOnlySpan<byte> file)
    {
        // Scanning starts after any ID3v2 tag, so the tag's bytes are never taken for frame
        // headers.
        int offset = Id3Length(file);
        long totalMs = 0;
        int rate = 0;
        // The loop needs only the 4 header bytes. A last frame whose body runs past the end still
        // counts.
        while (offset + HeaderSize <= file.Length)
        {
            (int Length, int Samples, int Rate)? parsed = Frame(file.Slice(offset, HeaderSize));
            // The first valid header fixes the rate. A header of another rate is treated as stray
            // bytes.
            if (parsed is (int length, int samples, int sampleRate) && (rate == 0 || sampleRate == rate))
            {
                rate = sampleRate;
                // This sums samples, not milliseconds; the conversion happens once at the end.
                totalMs += samples;
                offset += length;
            }
            else
            {
                offset++;
            }
        }

        // A file without frames gives 0. For example, 100 frames of 1152 samples at 44100 Hz gives
        // 115200 * 1000 / 44100 = 2612 ms.
        return rate == 0 ? 0 : (int)(totalMs * MsPerSecond / rate);
    }

    /// <summary>The byte length of a leading ID3v2 tag, zero without one.</summary>
    private static int Id3Length(ReadOnlySpan<byte> file)
    {
        if (file.Length < Id3HeaderSize || !file[..3].SequenceEqual("ID3"u8))
        {
            return 0;
        }

        // The size is synchsafe, 7 bits per byte: bytes 00 00 02 01 give 2 << 7 | 1 = 257. It
        // excludes the 10-byte header.
        int size = (file[6] << 21) | (file[7] << 14) | (file[8] << 7) | file[9];
        // The footer flag adds a second 10-byte block after the tag.
        int footer = (file[5] & 0x10) is 0 ? 0 : Id3HeaderSize;
        return Id3HeaderSize + size + footer;
    }

    /// <summary>
    /// One four-byte header's length, sample count, and sample rate, or null where
    /// the header is not a valid frame header.
    /// </summary>
    private static (int Length, int Samples, int Rate)? Frame(ReadOnlySpan<byte> header)
    {
        {
            int version = header[1] >> 3 & 3;
            // A layer field of 0 becomes layer 4 and is rejected below; a field of 3 becomes layer
            // 1.
            int layer = 4 - (header[1] >> 1 & 3);
            int rateIndex = header[2] >> 4;
            int rateField = header[2] >> 2 & 3;
            // This requires the 11 sync bits and rejects version field 1, the unused layer,
            // bitrate index 0 or 15, and rate field 3.
            if (header[0] != 0xFF || (header[1] & 0xE0) != 0xE0 ||
                version == 1 || layer == 4 || rateIndex is 0 or BitrateRow || rateField == 3)
            {
                return null;
            }

            bool mpeg1 = version == 3;
            // Version 3 is MPEG-1. Version 2 halves the rate and version 0 quarters it, so rate
            // field 0 in version 2 gives 22050.
            int rate = Mpeg1Rates[rateField] >> (mpeg1 ? 0 : version == 2 ? 1 : 2);
            // Columns 0..2 are MPEG-1 layers 1..3. Column 3 is layer 1 of the lower versions, and
            // column 4 is their layers 2 and 3.
            int column = mpeg1 ? layer - 1 : layer == 1 ? 3 : 4;
            // This holds the bitrate in bits a second.
            int msPerKbit = Bitrates[(column * BitrateRow) + rateIndex] * MsPerSecond;
            int padding = header[2] >> 1 & 1;
            if (layer == 1)
            {
                // Layer 1 counts 4-byte slots: 32 kbit at 44100 Hz gives (12 * 32000 / 44100 + 0)
                // * 4 = 32 bytes.
                int length = (((12 * msPerKbit) / rate) + padding) * 4;
                return (length, 384, rate);
            }
            else
            {
                int samples = layer == 3 && !mpeg1 ? 576 : 1152;
                // For MPEG-1 layer 3 at 128 kbit and 44100 Hz: 144 * 128000 / 44100 = 417, plus
                // the padding bit.
                int length = (samples / 8 * msPerKbit / rate) + padding;
                return (length, samples, rate);
            }
        }
    }
}
