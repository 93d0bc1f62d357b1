namespace QUAVIRA.Core.Scripts;

/// <summary>
/// The key/type table from the lexicon resource, which is what DOKEY reports on and
/// what KEYTEXT hands back for an index.
/// </summary>
public sealed class Lexicon
{
    private readonly IReadOnlyList<byte[]> _keys;
    private readonly IReadOnlyList<byte> _types;

    public Lexicon(IReadOnlyList<byte[]> keys, IReadOnlyList<byte> types)
    {
        _keys = keys;
        _types = types;
    }

    /// <summary>A game with no lexicon loaded, in which every lookup finds nothing.</summary>
    public static Lexicon Empty { get; } =
        new([], []);

    public int Count => _keys.Count;
    /// <summary>
    /// Key and Type take the same index, so the two lists run in parallel.
    /// </summary>
    public byte[] Key(int index) => _keys[index];
    public byte Type(int index) => _types[index];

    /// <summary>The first index whose key matches, or -1 when none does.</summary>
    public int Find(ReadOnlySpan<byte> text)
    {
        for (int i = 0; i < _keys.Count; i++)
        {
            // With duplicate keys the first index wins. Lengths must match exactly, so a prefix
            // never matches.
            if (SameIgnoringCase(_keys[i], text))
                return i;
        }
        return -1;
    }

    private static bool SameIgnoringCase(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        if (a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (Lower(a[i]) != Lower(b[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Only ASCII A to Z fold, e.g. 'Q' (81) becomes 'q' (113); every other byte compares as it is.
    /// </summary>
    private static byte Lower(byte c) =>
        c is >= (byte)'A' and <= (byte)'Z' ? (byte)(c + 32) : c;
}
