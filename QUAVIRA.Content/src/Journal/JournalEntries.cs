using System.Buffers.Binary;
using QUAVIRA.Core.Journal;

namespace QUAVIRA.Content.Journal;

/// <summary>Writes journal messages into the open slot files:
///
///   JOURNAL.NNN  1540-byte header, then 1024-byte blocks:
///     bytes 0..3        write position
///     bytes 4 + 8k..    192 entries of (first offset, last offset); -1 = empty
///   each message in a block:
///     offset 0   int32 next message's offset
///     offset 4   int16 line
///     offset 6   cached text, NUL-terminated
///   a message that does not fit moves the write position to the next block boundary.</summary>
public sealed class JournalEntries(JournalState state, IJournalLinks links) : IJournalEntries
{
    private const int NoLine = -1;
    private const int RecordHead = 6;
    private const int MostText = 255;
    private const byte Bar = (byte)'|';
    private const byte Colon = (byte)':';
    private const byte Space = (byte)' ';
    private const int EveryonesGuildmaster = 21;

    private JournalState state = state;
    private IJournalLinks links = links;

    /// <summary>
    /// A non-null text only refreshes the cached text of (talker, key), adding the key if it is
    /// new; a line of -1 stops there and writes no message.
    /// </summary>
    public void Entry(int member, int talker, int key, int line, byte[]? text)
    {
        JournalKey? k = null;
        if (text is not null)
        {
            var cached = Cached(text);
            k = state.Keys.Find(talker, key);
            if (k is null)
                k = state.Keys.Add(talker, key, cached);
            else
                k.Text = cached;
        }

        if (line == NoLine)
            return;

        // A key never given text still gets a message: the 6-byte head and a lone NUL.
        k ??= state.Keys.Find(talker, key) ?? state.Keys.Add(talker, key, null);
        var cachedText = k.Text ?? [];
        // E.g. cached "|Hi" is 3 bytes, so the record takes 6 + 3 + 1 = 10.
        var recordSize = RecordHead + cachedText.Length + 1;

        var header = state.Headers[member];
        var at = header.WritePosition % JournalState.BlockBytes;
        int written;
        // The test is >=, so a record that would end exactly on the boundary also moves, e.g. at
        // 1014 with 10 bytes.
        if (recordSize + at >= JournalState.BlockBytes)
        {
            // The message goes to the next block: link it, write the current block out, then move on
            var nextStart = (header.WritePosition / JournalState.BlockBytes + 1) * JournalState.BlockBytes;
            // Linking must come before the position moves: LinkLast edits the open buffer only
            // while the last message sits in the current block, and Flush then writes that edit
            // out.
            links.LinkLast(member, key, nextStart);
            links.Flush(member);
            header.WritePosition = nextStart;
            at = nextStart % JournalState.BlockBytes;
            written = nextStart;
        }
        else
        {
            written = header.WritePosition;
            links.LinkLast(member, key, written);
        }

        if (header.First[key] == -1)
            header.First[key] = written;
        header.Last[key] = written;

        var buffer = state.Buffers[member].AsSpan();
        // A next offset of 0 ends the chain until a later message links to this one.
        BinaryPrimitives.WriteInt32LittleEndian(buffer[at..], 0);
        // The line is stored in 16 bits.
        BinaryPrimitives.WriteInt16LittleEndian(buffer[(at + 4)..], (short)line);
        var bytes = (byte[])[.. cachedText, 0];
        // The copy stops at the buffer's end.
        bytes.AsSpan(0, Math.Min(bytes.Length, buffer.Length - (at + RecordHead)))
            .CopyTo(buffer[(at + RecordHead)..]);
        header.WritePosition += recordSize;
    }

    /// <summary>
    /// A line of -1 caches the text for every reached member; a real line writes a message with
    /// that cached text, and only then drops it.
    /// </summary>
    public void NpcEntry(bool hasRecord, int npcNumber, int talker, int line, byte[]? text,
        Func<IEnumerable<int>> reached)
    {
        if (!hasRecord)
            return;
        foreach (var member in reached())
            Entry(member, talker, npcNumber, line, line == NoLine ? text : null);
        if (line != NoLine)
            state.Keys.Clear(talker, npcNumber);
    }

    public void GuildmasterEntry(bool on, bool all, int guildmaster, int talker, int line, byte[]? text,
        IEnumerable<int> locals)
    {
        if (!on)
            return;
        // Guildmaster keys start at 160, e.g. guildmaster 3 uses key 163.
        var key = JournalState.FirstGuildmaster + guildmaster;
        var cached = line == NoLine ? text : null;
        // Guildmaster 21, or the all flag, goes to every local member; otherwise only the talker's
        // journal is written.
        var members = all || guildmaster == EveryonesGuildmaster
            ? locals
            : [talker];
        foreach (var member in members)
            Entry(member, talker, key, line, cached);
        if (line != NoLine)
            state.Keys.Clear(talker, key);
    }

    /// <summary>The text cached for a message: a '|', then what follows the talker's name block
    /// (up to the first ':' and the spaces after it) up to the first NUL, at most 254 bytes.</summary>
    private static byte[] Cached(byte[] text)
    {
        var pipe = 0;
        // With a leading '|', everything up to the first ':' and the spaces after it is skipped; a
        // '|' with no ':' caches just "|".
        if (text.Length > 0 && text[0] == Bar)
        {
            pipe = Array.IndexOf(text, Colon);
            if (pipe < 0)
                return [Bar];
            pipe++;
            while (pipe < text.Length && text[pipe] == Space) pipe++;
        }
        // The NUL search starts after the skipped name, e.g. "|Bob:  Hi\0x" caches "|Hi".
        var end = Array.IndexOf(text, (byte)'\0', pipe);
        var name = text.AsSpan(pipe, (end < 0 ? text.Length : end) - pipe);
        // At most 254 text bytes, so the cached text never exceeds 255.
        var body = name[..Math.Min(name.Length, MostText - 1)];
        var cached = new byte[1 + body.Length];
        var n = 0;
        cached[n++] = Bar;
        body.CopyTo(cached.AsSpan(n, body.Length));
        return cached;
    }
}
