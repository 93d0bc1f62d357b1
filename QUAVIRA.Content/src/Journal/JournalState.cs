namespace QUAVIRA.Content.Journal;

/// <summary>The in-memory state of the journal layer: per member a slot, an open block buffer
/// and a header, plus a scratch block and the shared link table.</summary>
public sealed class JournalState
{
    /// <summary>All per-member tables are six wide.</summary>
    public const int Members = 6;

    /// <summary>Entries per header.</summary>
    public const int KeyCount = 192;

    /// <summary>
    /// A message never crosses a block boundary.
    /// </summary>
    public const int BlockBytes = 1024;

    /// <summary>The write position + 192 entries * (2 * 4).</summary>
    public const int HeaderBytes = 4 + KeyCount * 8;

    /// <summary>
    /// Keys 160 to 191 are guildmaster keys, room for 32.
    /// </summary>
    public const int FirstGuildmaster = 160;

    public JournalHeader[] Headers { get; } = Enumerable.Range(0, Members).Select(_ => new JournalHeader()).ToArray();

    public byte[][] Buffers { get; } = Enumerable.Range(0, Members).Select(_ => new byte[BlockBytes]).ToArray();

    public byte[] Scratch { get; } = new byte[BlockBytes];

    /// <summary>
    /// -1 means no slot is bound.
    /// </summary>
    public int[] Slots { get; } = Enumerable.Repeat(-1, Members).ToArray();

    public JournalKeys Keys { get; } = new();
}
