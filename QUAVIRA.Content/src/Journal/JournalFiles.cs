using System.Buffers.Binary;

namespace QUAVIRA.Content.Journal;

/// <summary>The open journal files of one session: up to six JOURNAL.NNN slots, one per
/// member, each with a 1540-byte header and the member's open 1024-byte block, read from and
/// written to an <see cref="IJournalStore"/>.</summary>
public sealed class JournalFiles(JournalState state, IJournalStore store) : IJournalLinks
{
    private JournalState state = state;
    private IJournalStore store = store;

    public JournalState State => state;

    /// <summary>Resets the shared link table and all slots, then opens the slot of every member
    /// that has one.</summary>
    public void OpenAll(IEnumerable<(int Member, int Slot)> members)
    {
        state.Keys.Reset();
        // Members whose slot is negative stay unbound at -1.
        Array.Fill(state.Slots, -1);
        foreach (var (member, slot) in members.Where(m => m.Slot >= 0))
        {
            state.Slots[member] = slot;
            Open(member);
        }
    }

    public void Open(int member)
    {
        var header = state.Headers[member];
        // A null or all-zero read means there is no file for the slot yet.
        var file = store.Read(state.Slots[member]);
        if (file is null || Array.TrueForAll(file, b => b == 0))
        {
            // A new file gets an empty header and a cleared buffer
            header.Clear();
            // The header is written at once so later reads of the slot find a file.
            store.Write(state.Slots[member], header.Bytes());
            Array.Clear(state.Buffers[member]);
            return;
        }
        header.Read(file);
        // Loads the block that holds the write position into the member's buffer.
        ReadAt(file, BlockAt(header.WritePosition), state.Buffers[member]);
    }

    /// <summary>Binds a member without an open slot to <paramref name="slot"/> and opens it;
    /// a member that already has another slot open is an error.</summary>
    public void Get(int member, int slot)
    {
        // The same slot already bound is a no-op and is not reopened.
        if (state.Slots[member] == slot)
            return;
        if (state.Slots[member] != -1)
            throw new InvalidOperationException($"journal: member {member} has slot {state.Slots[member]} open, not {slot}");
        state.Slots[member] = slot;
        Open(member);
    }

    /// <summary>Points the last message of <paramref name="key"/> at <paramref name="next"/>:
    /// in the open buffer when that message is in the current block, otherwise in the file.</summary>
    public void LinkLast(int member, int key, int next)
    {
        var header = state.Headers[member];
        var last = header.Last[key];
        // A key with no messages has nothing to link.
        if (last == -1)
            return;

        var lastOffset = last % JournalState.BlockBytes;
        // This is measured against the write position's block, so it must run before the position
        // moves; otherwise the file copy of the block is edited.
        if (last / JournalState.BlockBytes == header.WritePosition / JournalState.BlockBytes)
        {
            BinaryPrimitives.WriteInt32LittleEndian(state.Buffers[member].AsSpan(lastOffset), next);
            return;
        }

        var file = Existing(member);
        ReadAt(file, BlockAt(last), state.Scratch);
        BinaryPrimitives.WriteInt32LittleEndian(state.Scratch.AsSpan(lastOffset), next);
        // Only the block holding the last message is rewritten, through the scratch buffer.
        store.Write(state.Slots[member], WrittenAt(file, BlockAt(last), state.Scratch));
    }

    /// <summary>Writes back the header, then the open block.</summary>
    public void Flush(int member)
    {
        var header = state.Headers[member];
        // The header goes at offset 0 and the whole 1024-byte buffer at the write position's
        // block.
        var file = WrittenAt(Existing(member), 0, header.Bytes());
        store.Write(state.Slots[member], WrittenAt(file, BlockAt(header.WritePosition), state.Buffers[member]));
    }

    public void FlushAll(IEnumerable<int> members)
    {
        foreach (var member in members.Where(Opened))
            Flush(member);
    }

    /// <summary>Flushes and frees every open slot and resets the shared link table.</summary>
    public void CloseAll(IEnumerable<int> members)
    {
        foreach (var member in members.Where(Opened))
        {
            Flush(member);
            // Unbinding after the flush keeps the member out of later Opened checks.
            state.Slots[member] = -1;
        }
        // The link table is shared by all slots, so it is emptied only after every flush.
        state.Keys.Reset();
    }

    private bool Opened(int member) => state.Slots[member] != -1;

    private byte[] Existing(int member) =>
        store.Read(state.Slots[member]) ??
        throw new InvalidOperationException($"journal: no file JOURNAL.{state.Slots[member]:000} for member {member}");

    /// <summary>
    /// E.g. message offset 2050 lies in block 2, at file offset 1540 + 2048 = 3588.
    /// </summary>
    private static int BlockAt(int offset) => JournalState.HeaderBytes +
                                              offset / JournalState.BlockBytes * JournalState.BlockBytes;

    // A block past the end of the file reads as what is there, or nothing.
    private static void ReadAt(byte[] file, int at, byte[] into)
    {
        if (at < file.Length)
            file.AsSpan(at, Math.Min(into.Length, file.Length - at)).CopyTo(into);
    }

    private static byte[] WrittenAt(byte[] file, int at, byte[] bytes)
    {
        // The file grows to fit the block; any gap reads as zeros, and bytes outside the block are
        // kept.
        var result = new byte[Math.Max(file.Length, at + bytes.Length)];
        file.CopyTo(result, 0);
        bytes.CopyTo(result, at);
        return result;
    }
}
