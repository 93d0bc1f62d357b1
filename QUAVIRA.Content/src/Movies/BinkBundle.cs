/*
 * Holds one value stream of the video decoder. Start sizes the buffer and resets the stream, a
 * Fill method for the stream's kind reads the next burst, and Next hands the values out one at a
 * time. A Fill call reads nothing while values of the current burst are still unread, so it can be
 * called before every block. A burst count of zero ends the stream until the next Start.
 */
using System.Numerics;

namespace QUAVIRA.Content.Movies;

/// <summary>A value stream of the video decoder, filled in bursts: a count, then the values, mostly drawn
/// through the stream's tree.</summary>
internal sealed class BinkBundle
{
    private readonly string _what;
    private int _countBits;
    private int _count;
    private int _next;
    private bool _finished;
    private short[] _values = [];
    public BinkBundle(string what, BinkTables tables)
    {
        _what = what;
        Tree = new BinkTree(tables);
    }
    public BinkTree Tree { get; }
    public void Start(int largestBurst)
    {
        // The count field must hold largestBurst + 511. With 100 that is Log2(611) + 1 = 10 bits
        // and a buffer of 1024 entries, so any count the field can hold fits. The buffer only ever
        // grows.
        _countBits = BitOperations.Log2((uint)(largestBurst + 511)) + 1;
        if (_values.Length < 1 << _countBits)
            _values = new short[1 << _countBits];
        _count = 0;
        _next = 0;
        _finished = false;
    }
    public int Next()
    {
        // Throws rather than reading past the burst, which includes after the stream has finished.
        if (_next >= _count)
        {
            throw new ContentFormatException(_what +
                ": a block needs a value its stream does not hold");
        }
        return _values[_next++];
    }
    public void FillTypes(ref BinkBits bits)
    {
        if (!BeginBurst(ref bits))
            return;
        // A set bit fills the whole burst with one 4-bit type.
        if (bits.ReadBit())
        {
            _values.AsSpan(.._count).Fill((short)bits.Read(4));
            return;
        }
        var run = 0;
        var i = 0;
        while (i < _count)
        {
            var tree = Tree.Next(ref bits);
            // Tree values below 12 are types and become the value later runs repeat. From 12 up
            // they index TypeRuns for a run of the last type, which is 0 before any type was read.
            if (tree < 12)
            {
                _values[i++] = (short)(run = tree);
            }
            else
            {
                var length = BinkTables.TypeRuns[tree - 12];
                if (i + length > _count)
                    throw new ContentFormatException(_what + ": a run of block types passes the burst's end");
                _values.AsSpan(i, length).Fill((short)run);
                i += length;
            }
        }
    }
    public void FillColours(ref BinkBits bits, BinkTree[] highTrees, ref int lastHigh)
    {
        if (!BeginBurst(ref bits))
            return;
        var single = bits.ReadBit();
        for (var i = 0; i < (single ? 1 : _count); i++)
        {
            // The previous high nibble, carried across bursts through lastHigh, picks the tree for
            // the next high nibble. The low nibble comes from this stream's own tree.
            lastHigh = highTrees[lastHigh].Next(ref bits);
            _values[i] = (short)((lastHigh << 4) | Tree.Next(ref bits));
        }
        // BeginBurst returned true, so the count is at least 1 and the one value read is copied
        // over the rest.
        if (single)
            _values.AsSpan(1, _count - 1).Fill(_values[0]);
    }
    public void FillPatterns(ref BinkBits bits)
    {
        if (!BeginBurst(ref bits))
            return;
        for (var i = 0; i < _count; i++)
        {
            var low = Tree.Next(ref bits);
            _values[i] = (short)(low | (Tree.Next(ref bits) << 4));
        }
    }
    public void FillMotion(ref BinkBits bits)
    {
        if (!BeginBurst(ref bits))
            return;
        var single = bits.ReadBit();
        for (var i = 0; i < (single ? 1 : _count); i++)
        {
            var value = single ? (int)bits.Read(4) : Tree.Next(ref bits);
            // A nonzero magnitude is followed by its sign bit, set for negative.
            _values[i] = (short)(value != 0 && bits.ReadBit() ? -value : value);
        }
        if (single)
            _values.AsSpan(1, _count - 1).Fill(_values[0]);
    }
    public void FillRuns(ref BinkBits bits)
    {
        if (!BeginBurst(ref bits))
            return;
        if (bits.ReadBit())
        {
            _values.AsSpan(.._count).Fill((short)bits.Read(4));
            return;
        }
        for (var i = 0; i < _count; i++)
            _values[i] = (short)Tree.Next(ref bits);
    }
    public void FillDc(ref BinkBits bits, bool signed)
    {
        if (!BeginBurst(ref bits))
            return;
        // The first value is absolute: 11 bits, or 10 bits plus a sign bit when signed. The values
        // after it are deltas in groups of 8 that share one 4-bit width.
        var value = (int)bits.Read(signed ? 10 : 11);
        if (signed && value != 0 && bits.ReadBit())
            value = -value;
        _values[0] = (short)value;
        for (var i = 1; i < _count; i += 8)
        {
            var bits2 = (int)bits.Read(4);
            for (var j = i; j < Math.Min(i + 8, _count); j++)
            {
                var magnitude = bits2 == 0 ? 0 : (int)bits.Read(bits2);
                // From 100, a width of 3 that reads 5 with its sign bit set gives 95. A width of 0
                // repeats the value and reads no bits.
                value += magnitude != 0 && bits.ReadBit() ? -magnitude : magnitude;
                // checked makes a running sum outside the short range throw instead of wrapping.
                _values[j] = checked((short)value);
            }
        }
    }
    private bool BeginBurst(ref BinkBits bits)
    {
        // No new count is read while the stream has finished or the last burst still has unread
        // values.
        if (_finished || _next < _count)
            return false;
        var count = (int)bits.Read(_countBits);
        _count = count;
        _next = 0;
        // A zero count marks the stream finished and fills nothing.
        return !(_finished = _count == 0);
    }
}
