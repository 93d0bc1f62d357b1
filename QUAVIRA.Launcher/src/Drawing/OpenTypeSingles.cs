using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QUAVIRA.Launcher.Drawing;

/// <summary>
/// Reads a font's single-substitution tables.
/// </summary>
public static class OpenTypeSingles
{
    /// <summary>
    /// For each glyph that some of `features` substitute a single glyph for, the glyph it ends up
    /// as.
    /// </summary>
    public static IReadOnlyDictionary<int, int> Of(byte[] font, IReadOnlyCollection<string> features)
    {
        Dictionary<int, int> result = new();
        // No features asked for, or no GSUB table, gives no substitutions.
        if (features.Count == 0 || Table(font, "GSUB") is not int gsub)
        {
            return result;
        }
        // Offsets in the GSUB header are from the table's start: the feature list is at 6 and the
        // lookup list is at 8.
        Span<byte> data = font.AsSpan(gsub);
        int lookups = U16(data, 8);
        int list = U16(data, 6);
        // Sorted and deduplicated, so a lookup shared by several features runs once, in index
        // order.
        SortedSet<int> use = new();
        int n = U16(data, list);
        for (int i = 0; i < n; i++)
        {
            // Each feature record is a 4 byte tag and a 2 byte offset, after a 2 byte count.
            int record = list + 2 + i * 6;
            if (features.Contains(Encoding.ASCII.GetString(data.Slice(record, 4))))
            {
                // A feature table holds its lookup count at 2 and its lookup indices from 4.
                int feature = list + U16(data, record + 4);
                int m = U16(data, feature + 2);
                for (int j = 0; j < m; j++)
                {
                    use.Add(U16(data, feature + 4 + j * 2));
                }
            }
        }
        foreach (int index in use)
        {
            Dictionary<int, int> single = Lookup(data, lookups + U16(data, lookups + 2 + index * 2));
            // Lookups run in index order, so a later lookup applies to the glyphs the earlier
            // ones already substituted.
            foreach ((int before, int mid) in result.ToList())
            {
                if (single.TryGetValue(mid, out int to))
                {
                    result[before] = to;
                }
            }
            foreach ((int from, int to) in single)
            {
                // A glyph an earlier lookup already mapped keeps that chained result.
                result.TryAdd(from, to);
            }
        }
        return result;
    }

    /// <summary>
    /// The single substitutions a lookup makes, covering both formats of them: the shifted form,
    /// and the form that names a glyph each covered glyph becomes.
    /// </summary>
    private static Dictionary<int, int> Lookup(ReadOnlySpan<byte> data, int lookup)
    {
        Dictionary<int, int> result = new();
        // The lookup type is at 0, the subtable count at 4 and the subtable offsets from 6.
        int lookupType = U16(data, lookup);
        int subtables = U16(data, lookup + 4);
        int type;
        for (int i = 0; i < subtables; i++)
        {
            int at = lookup + U16(data, lookup + 6 + i * 2);
            type = lookupType;
            if (lookupType == 7)
            {
                // An extension subtable wraps the real one: its type, then a 32 bit offset to it.
                type = U16(data, at + 2);
                // The 32 bit offset counts from the extension subtable itself.
                at += (int)BinaryPrimitives.ReadUInt32BigEndian(data[(at + 4)..]);
            }
            if (type != 1)
            {
                continue;
            }
            int format = U16(data, at);
            List<int> covered = Coverage(data, at + U16(data, at + 2));
            for (int k = 0; k < covered.Count; k++)
            {
                // The shift wraps at 16 bits, so glyph 3 with delta -5 becomes 65534.
                int to = format == 1
                    ? (covered[k] + BinaryPrimitives.ReadInt16BigEndian(data[(at + 4)..])) & 0xFFFF
                    : U16(data, at + 6 + k * 2);
                // Where two subtables cover a glyph, the first one wins.
                result.TryAdd(covered[k], to);
            }
        }
        return result;
    }

    /// <summary>
    /// Lists the covered glyphs in coverage order. Format 1 lists glyphs, and format 2 uses 6 byte
    /// ranges of first and last glyph.
    /// </summary>
    private static List<int> Coverage(ReadOnlySpan<byte> data, int at)
    {
        List<int> result = new();
        int format = U16(data, at);
        int n = U16(data, at + 2);
        for (int i = 0; i < n; i++)
        {
            if (format == 1)
            {
                result.Add(U16(data, at + 4 + i * 2));
            }
            else
            {
                int first = U16(data, at + 4 + i * 6);
                int last = U16(data, at + 6 + i * 6);
                for (int glyph = first; glyph <= last; glyph++)
                {
                    result.Add(glyph);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The byte at which a font's named table starts.
    /// </summary>
    private static int? Table(byte[] font, string tag)
    {
        Span<byte> data = font.AsSpan();
        int n = U16(data, 4);
        for (int i = 0; i < n; i++)
        {
            // After a 12 byte header come 16 byte records, each with the tag at 0 and the offset
            // at 8.
            int record = 12 + i * 16;
            if (Encoding.ASCII.GetString(data.Slice(record, 4)) == tag)
            {
                return (int)BinaryPrimitives.ReadUInt32BigEndian(data[(record + 8)..]);
            }
        }
        return null;
    }

    private static int U16(ReadOnlySpan<byte> data, int at) => BinaryPrimitives.ReadUInt16BigEndian(data[at..]);
}
