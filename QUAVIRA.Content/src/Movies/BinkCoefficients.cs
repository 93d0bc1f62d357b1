/*
 * Reads one 8×8 block's coefficients into Block in one of two ways. ReadDct reads magnitudes in
 * passes from the top bit down and dequantises them. ReadResidue reads raw values whose magnitudes
 * grow one bit a step under a budget. Both walk a BinkWorkList of scan-position groups that split
 * as bits ask, and they note each position read in _read so it can be placed through Scan. Inverse
 * then turns Block in place into sample values.
 */
using System.Numerics;

namespace QUAVIRA.Content.Movies;

/// <summary>Reads an 8×8 block's coefficients, either quantised transform values or a residue, and
/// applies the inverse transform.</summary>
internal sealed class BinkCoefficients(BinkTables tables)
{
    private const int Count = 64;
    private readonly BinkTables _tables = tables;
    /// <summary>
    /// _read lists the scan positions read so far, in reading order, and _readCount counts them.
    /// _values is indexed by scan position.
    /// </summary>
    private int _readCount;
    private readonly int[] _values = new int[Count];
    private readonly byte[] _read = new byte[Count];
    /// <summary>
    /// Backing store for the work list: 128 entries of two bytes.
    /// </summary>
    private readonly byte[] _entries = new byte[256];
    public int[] Block { get; } = new int[Count];
    public void ReadDct(ref BinkBits bits, int dc, bool intra)
    {
        var list = new BinkWorkList(_entries);
        // Seeds groups at 4, 24 and 44 that each open further groups (4..23, 24..43, 44..63), and
        // positions 1 to 3 on their own. Position 0 is the DC and is passed in.
        list.Append(4, BinkWorkList.GroupWithMore);
        list.Append(24, BinkWorkList.GroupWithMore);
        list.Append(44, BinkWorkList.GroupWithMore);
        list.Append(1, BinkWorkList.Single);
        list.Append(2, BinkWorkList.Single);
        list.Append(3, BinkWorkList.Single);
        _readCount = 0;
        // The budget is unbounded here, so a pass ends only at the end of the list.
        var left = int.MaxValue;
        // A 4-bit pass count. Each pass's magnitude has 1 << extra as its top bit and extra bits
        // below it. A count of 3 reads magnitudes in 4..7, then 2..3, then 1. A count of 0 reads
        // none.
        for (var extra = (int)bits.Read(4) - 1; extra >= 0; extra--)
        {
            Pass(ref bits, ref list, extra, 1 << extra, ref left);
        }
        // A 4-bit index picks one 64-entry quantiser table. Each value is multiplied by its entry
        // and shifted down by 11.
        var quantisers = (intra ? _tables.Intra : _tables.Inter).AsSpan((int)bits.Read(4) * Count, Count);
        Block.AsSpan().Clear();
        Block[0] = dc * quantisers[0] >> 11;
        for (var i = 0; i < _readCount; i++)
        {
            // Scan maps a scan position to its place in the block, and the quantiser is looked up
            // by that place.
            var coefficient = _tables.Scan[_read[i]];
            Block[coefficient] = _values[_read[i]] * quantisers[coefficient] >> 11;
        }
    }
    /// <summary>The residue coder: a shift the magnitudes build on, then passes halving it while a budget
    /// allows.</summary>
    public void ReadResidue(ref BinkBits bits, int masks)
    {
        var list = new BinkWorkList(_entries);
        list.Append(4, BinkWorkList.GroupWithMore);
        list.Append(24, BinkWorkList.GroupWithMore);
        list.Append(44, BinkWorkList.GroupWithMore);
        // Here positions 0 to 3 form one group, since a residue has no separate DC.
        list.Append(0, BinkWorkList.LastGroup);
        _readCount = 0;
        // The starting mask is 1 << a 3-bit value, 1 to 128. At each mask, Grow refines the values
        // already read, then Pass reads new ones whose magnitude is exactly the mask, since
        // Read(0) gives 0. The loop stops when the mask halves to 0 or the masks budget runs out.
        for (var mask = 1 << (int)bits.Read(3); mask != 0 && Grow(ref bits, mask, ref masks) &&
            Pass(ref bits, ref list, 0, mask, ref masks); mask >>= 1)
        {
        }
        Block.AsSpan().Clear();
        for (var i = 0; i < _readCount; i++)
            Block[_tables.Scan[_read[i]]] = _values[_read[i]];
    }
    /// <summary>The inverse transform: columns, then rows.</summary>
    public void Inverse()
    {
        for (var i = 0; i < 8; i++)
            InverseLine(Block, i, 8, 0, 0);
        for (var i = 0; i < 8; i++)
            InverseLine(Block, i * 8, 1, 127, 8);
    }
    /// <summary>Adds the mask to the magnitude of each value already read whose bit is set. Returns false
    /// once the budget runs out.</summary>
    private bool Grow(ref BinkBits bits, int mask, ref int budget)
    {
        for (var i = 0; i < _readCount; i++)
        {
            if (!bits.ReadBit())
                continue;
            // The mask is added away from zero, so -4 with a mask of 2 becomes -6.
            _values[_read[i]] += _values[_read[i]] < 0 ? -mask : mask;
            // Each set bit costs one unit of the budget, which is shared with Pass.
            if (--budget < 0)
                return false;
        }
        return true;
    }
    private bool Pass(ref BinkBits bits, ref BinkWorkList list, int extraBits, int top, ref int budget)
    {
        // End is read on every turn, so entries appended during the pass are visited in it.
        // Prepended entries land before the starting point and wait for the next pass.
        for (var i = list.Start; i < list.End;)
        {
            if (list.IsEmpty(i) || !bits.ReadBit())
            {
                i++;
                continue;
            }
            var first = list.First(i);
            var mode = list.Mode(i);
            // A set bit splits a GroupsBehind entry into four LastGroup groups of four: this entry
            // plus three appended ones. i stays put, so this entry is checked again at once.
            if (mode == BinkWorkList.GroupsBehind)
            {
                list.Set(i, first, BinkWorkList.LastGroup);
                list.Append(first + 4, BinkWorkList.LastGroup);
                list.Append(first + 8, BinkWorkList.LastGroup);
                list.Append(first + 12, BinkWorkList.LastGroup);
                continue;
            }
            // A GroupWithMore entry reads its four positions and becomes GroupsBehind at the next
            // four, with i unchanged. (4, GroupWithMore) reads 4..7, then (8, GroupsBehind) opens
            // 8, 12, 16 and 20. Last groups and singles are emptied and the walk moves on.
            if (mode == BinkWorkList.GroupWithMore)
                list.Set(i, first + 4, BinkWorkList.GroupsBehind);
            else
                list.Empty(i++);
            for (var j = first; j < first + (mode == BinkWorkList.Single ? 1 : 4); j++)
            {
                // Inside a group, a set bit sends the position to the front of the list as a
                // single, to be read in a later pass.
                if (mode != BinkWorkList.Single && bits.ReadBit())
                {
                    list.Prepend(j, BinkWorkList.Single);
                    continue;
                }
                // With extraBits 2 and top 4, the magnitude is 4 to 7.
                var magnitude = (int)bits.Read(extraBits) | top;
                _values[j] = bits.ReadBit() ? -magnitude : magnitude;
                _read[_readCount++] = (byte)j;
                // Running out of budget stops this pass, and the false result stops further passes
                // too.
                if (--budget < 0)
                    return false;
            }
        }
        return true;
    }
    private static void InverseLine(int[] block, int start, int step, int rounding, int shift)
    {
        var f0 = block[start + 0 * step];
        var f1 = block[start + 1 * step];
        var f2 = block[start + 2 * step];
        var f3 = block[start + 3 * step];
        var f4 = block[start + 4 * step];
        var f5 = block[start + 5 * step];
        var f6 = block[start + 6 * step];
        var f7 = block[start + 7 * step];
        // One 8-point butterfly in fixed point. Scale(factor, x) is x × factor / 2048, so 2896 is
        // about 1.414.
        var s04 = f0 + f4;
        var d04 = f0 - f4;
        var s26 = f2 + f6;
        var d26 = Scale(2896, f2 - f6);
        var s53 = f5 + f3;
        var d53 = f5 - f3;
        var d17 = f1 - f7;
        var s17 = f1 + f7;
        var s1537 = s53 + s17;
        var t53 = Scale(3784, d53 + d17);
        var u53 = Scale(-5352, d53) - s1537 + t53;
        var u17 = Scale(2896, s17 - s53) - u53;
        var v17 = Scale(2217, d17) + u17 - t53;
        block[start + 0 * step] = (s04 + s26 + s1537 + rounding) >> shift;
        block[start + 1 * step] = (d26 + d04 - s26 + u53 + rounding) >> shift;
        block[start + 2 * step] = (d04 - d26 + s26 + u17 + rounding) >> shift;
        block[start + 3 * step] = (s04 - s26 - v17 + rounding) >> shift;
        block[start + 4 * step] = (s04 - s26 + v17 + rounding) >> shift;
        block[start + 5 * step] = (d04 - d26 + s26 - u17 + rounding) >> shift;
        block[start + 6 * step] = (d26 + d04 - s26 - u53 + rounding) >> shift;
        block[start + 7 * step] = (s04 + s26 - s1537 + rounding) >> shift;
    }
    private static int Scale(int factor, int value) => (factor * value) >> 11;
}
