using System.Buffers.Binary;

namespace QUAVIRA.Content.Saves;
/// <summary>
/// The journal store: 192 keys, each linking records; a record is a link to the next one, a two-byte event word and NUL-terminated text.
/// </summary>
public sealed class JournalFile
{
    /// <summary>Journal keys.</summary>
    public const int Keys = 192;

    /// <summary>The file's header: a count word, then a link and a count per key (eight bytes a key).</summary>
    public const int HeaderBytes = 4 + Keys * 8;

    /// <summary>The next link (four bytes) and the event word (two bytes).</summary>
    private const int RecordHead = 6;

    /// <summary>The record stream past the header.</summary>
    private readonly byte[] _stream;

    /// <summary>Each key's first link into the stream.</summary>
    private readonly int[] _first = new int[Keys];

    private JournalFile(byte[] stream)
    {
        _stream = stream;
    }

    /// <summary>The journal file's name for a slot number.</summary>
    public static string FileName(int slot) => $"JOURNAL.{slot:000}";

    /// <summary>Reads a journal file: each key's first link from the header, then the record stream the links point into.</summary>
    public static JournalFile Parse(byte[] bytes)
    {
        if (bytes.Length < HeaderBytes) throw new ContentFormatException($"journal: {bytes.Length} bytes, shorter than its header of {HeaderBytes}");
        // Links are offsets into the stream past the 1540-byte header (4 + 192 × 8), not into the
        // file; the range copies those bytes.
        var file = new JournalFile(bytes[HeaderBytes..]);
        // Only each key's link word at 4 + 8 × key is read; the count beside it is not.
        for (var key = 0; key < Keys; key++)
            file._first[key] = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4 + 8 * key));
        return file;
    }

    /// <summary>Whether a key links any records.</summary>
    public bool Has(int key) => key is >= 0 and < Keys && _first[key] != -1;

    /// <summary>A key's records in link order, each its event word and its text; the walk stays within the stream and stops after as many steps as the stream has bytes.</summary>
    public IReadOnlyList<(int Event, string Text)> Records(int key)
    {
        var records = new List<(int, string)>();
        if (!Has(key)) return records;
        // A record needs its six-byte head plus at least one text byte within the stream, and the
        // step cap ends a link cycle.
        for (int at = _first[key], steps = 0; steps < _stream.Length && at >= 0 && at + RecordHead < _stream.Length; steps++)
        {
            var next = BinaryPrimitives.ReadInt32LittleEndian(_stream.AsSpan(at));
            var eventWord = (int)BinaryPrimitives.ReadInt16LittleEndian(_stream.AsSpan(at + 4));
            // Text runs to the NUL or to the stream's end, and Latin-1 maps each byte to one
            // character.
            var terminator = Array.IndexOf(_stream, (byte)0, at + RecordHead);
            records.Add((eventWord, System.Text.Encoding.Latin1.GetString(
                _stream, at + RecordHead, (terminator < 0 ? _stream.Length : terminator) - at - RecordHead)));
            // A zero link ends the chain, so a record at stream offset 0 can only start one.
            if (next == 0) break;
            at = next;
        }
        return records;
    }

}
