namespace QUAVIRA.Content.Movies;

/// <summary>One of a movie's Huffman trees: which of the player's sixteen lookup tables it uses, and the order its symbols are put in</summary>
internal sealed class BinkTree                                       // mutable state — mind where it's passed
{
    private const int Leaves = 16;

    private readonly BinkTables _tables;
    private int _tree;                                              // which of the sixteen lookup tables
    private readonly byte[] _symbols = new byte[Leaves];            // the read-out order, as the file filled it

    public BinkTree(BinkTables tables) => _tables = tables;

    /// <summary>Starts a frame's: the tree the file picked, and the order its symbols are put in</summary>
    public void Read(ref BinkBits bits)
    {
        // Four bits pick one of the sixteen lookup tables.
        _tree = (int)bits.Read(4);
        for (var i = 0; i < Leaves; i++)
        {
            _symbols[i] = (byte)i;
        }
        if (_tree == 0)
        {                                                           // tree 0 is never reordered: its symbols are the identity, and cost no bits
            return;
        }
        // One bit chooses between listing selected symbols first and merge-shuffling all sixteen.
        if (bits.ReadBit())
        {
            ReadSelection(ref bits);
        }
        else
        {
            ReadShuffle(ref bits);
        }
    }

    /// <summary>The next symbol off this tree</summary>
    public int Next(ref BinkBits bits)
    {
        // Tree t's 128 entries start at t × 128.
        var leaf = _tables.LeafByBits[(_tree << 7) | (int)bits.Peek(BinkTables.LongestCode)];
        bits.Skip(leaf >> 4);                                       // the right number of bits for the code it spelt, and the code's own symbol
        return _symbols[leaf & 15];
    }

    private void ReadSelection(ref BinkBits bits)
    {
        // Three bits plus one, so one to eight symbols come first. For example, selecting 3 and 7
        // gives 3, 7, 0, 1, 2, 4, 5, 6, 8 and so on.
        var selected = (int)bits.Read(3) + 1;
        Span<bool> isSelected = stackalloc bool[Leaves];
        for (var i = 0; i < selected; i++)
        {
            _symbols[i] = (byte)bits.Read(4);
            isSelected[_symbols[i]] = true;
        }
        // A repeated selected symbol stays repeated. The fill < Leaves bound then stops at
        // sixteen, which leaves out one unselected symbol.
        for (int i = 0, fill = selected; i < Leaves && fill < Leaves; i++)
        {
            if (!isSelected[i])
            {
                _symbols[fill++] = (byte)i;
            }
        }
    }

    private void ReadShuffle(ref BinkBits bits)
    {
        var rotation = (int)bits.Read(2);                           // merges runs of one, two, ... up to two to this power symbols
        Span<byte> scratch = stackalloc byte[Leaves];

        // Runs double each pass. Rotation 3 merges at 1, 2, 4 and 8, and the last pass joins two
        // halves of eight.
        for (var shift = 1; shift <= 1 << rotation; shift *= 2)
        {
            for (var at = 0; at < Leaves; at += shift * 2)
            {
                var middle = at + shift;
                var end = at + (shift * 2);
                var ahead = at;                                     // the next to be taken off the front and off the middle
                var behind = middle;
                for (var into = at; into < end; into++)
                {
                    // A bit is read only while both runs have symbols left. Once either run is
                    // used up, the other is taken without a bit, so the order of these tests
                    // decides how many bits a shuffle consumes.
                    var fromBehind = ahead == middle || (behind != end && bits.ReadBit());
                    scratch[into] = fromBehind ? _symbols[behind++] : _symbols[ahead++];
                }
            }
            // Every place of scratch is written each pass, since runs of shift × 2 tile sixteen
            // exactly. The next pass merges this pass's result.
            scratch.CopyTo(_symbols);
        }
    }
}
