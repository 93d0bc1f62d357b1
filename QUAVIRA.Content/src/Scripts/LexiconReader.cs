using System.Buffers.Binary;

namespace QUAVIRA.Content.Scripts;

/// <summary>Reads lexicon slots: a keyword count, then per keyword an offset and a flag byte.</summary>
public static class LexiconReader
{
    private const int HeaderBytes = 4;
    private const int EntryBytes = 5;

    /// <summary>Reads one slot; an empty slot is the empty lexicon.</summary>
    /// <param name="slot">The slot's whole contents.</param>
    /// <param name="name">The slot's name for error reporting.</param>
    public static QUAVIRA.Core.Scripts.Lexicon Read(byte[] slot, string name)
    {
        if (slot.Length == 0)
        {
            return QUAVIRA.Core.Scripts.Lexicon.Empty;
        }

        ByteReader reader = new(slot, name);
        int count = reader.ReadInt32();
        // Entries are 5 bytes each, so 3 keywords need 4 + 15 = 19 bytes before any text.
        if (count < 0 || HeaderBytes + (EntryBytes * (long)count) > slot.Length)
        {
            throw reader.Fail($"keyword count {count} does not fit the slot");
        }

        byte[][] keywords = new byte[count][];
        byte[] blackWords = new byte[count];
        for (int i = 0; i < count; i++)
        {
            int entry = HeaderBytes + (EntryBytes * i);
            // An entry is a 4-byte offset followed by its flag byte.
            int offset = BinaryPrimitives.ReadInt32LittleEndian(slot.AsSpan(entry));
            // As in string tables, an offset must lie inside the slot and reach a NUL, which is
            // left out.
            int end = offset < 0 || offset >= slot.Length ? -1 : Array.IndexOf(slot, (byte)0, offset);
            if (end < 0)
            {
                throw reader.Fail($"keyword {i} at {offset} has no end inside the slot");
            }

            keywords[i] = slot[offset..end];
            // The flag byte shares its keyword's index.
            blackWords[i] = slot[entry + 4];
        }

        return new QUAVIRA.Core.Scripts.Lexicon(keywords, blackWords);
    }
}
