namespace QUAVIRA.Content.Journal;

/// <summary>One live link-table entry.</summary>
public sealed record JournalKey(byte Member, byte Key)
{
    /// <summary>The text cached for the key's messages, or null if none.</summary>
    public byte[]? Text { get; set; }
}

/// <summary>The link table: one record per (member, key), shared by every open slot file.</summary>
public sealed class JournalKeys
{
    private readonly List<JournalKey> _keys = [];

    public IReadOnlyList<JournalKey> All => _keys;

    /// <summary>
    /// A linear search that returns the first match.
    /// </summary>
    public JournalKey? Find(int member, int key) => _keys.FirstOrDefault(k => k.Member == member && k.Key == key);

    public JournalKey Add(int member, int key, byte[]? text)
    {
        // Member and key are kept as bytes, so values above 255 wrap, and the text is copied so
        // later changes to the caller's array do not reach it.
        var record = new JournalKey((byte)member, (byte)key) { Text = text?.ToArray() };
        _keys.Add(record);
        return record;
    }

    /// <summary>Drops a key's cached text.</summary>
    public void Clear(int member, int key)
    {
        // The record stays; an unknown key is ignored.
        if (Find(member, key) is { } record)
            record.Text = null;
    }

    /// <summary>Empties the table.</summary>
    public void Reset() => _keys.Clear();
}
