namespace QUAVIRA.Content.Movies;

/// <summary>The coefficient reader's list of pending entries: pairs of first coefficient and mode in a
/// shared buffer, growing in both directions from its middle.</summary>
internal ref struct BinkWorkList
{
    public const int Room = 128;
    public const byte GroupWithMore = 0;
    public const byte GroupsBehind = 1;
    public const byte LastGroup = 2;
    public const byte Single = 3;
    private readonly Span<byte> _entries;
    public BinkWorkList(Span<byte> entries)
    {
        _entries = entries;
        // Both ends start at entry 64 of the 128 entries that 256 bytes give, so 64 are left for
        // Prepend and 64 for Append.
        Start = End = 64;
    }
    public int Start { get; private set; }
    public int End { get; private set; }
    public readonly int First(int at) => _entries[at * 2];
    public readonly byte Mode(int at) => _entries[at * 2 + 1];
    /// <summary>
    /// An entry with first 0 and mode GroupWithMore also reads as empty.
    /// </summary>
    public readonly bool IsEmpty(int at) => (_entries[at * 2] | _entries[at * 2 + 1]) == 0;
    public readonly void Set(int at, int first, byte mode)
    {
        _entries[at * 2] = (byte)first;
        _entries[at * 2 + 1] = mode;
    }
    public readonly void Empty(int at) => Set(at, 0, 0);
    public void Append(int first, byte mode) => Set(End++, first, mode);
    public void Prepend(int first, byte mode) => Set(--Start, first, mode);
}
