using QUAVIRA.Core;

namespace QUAVIRA.Content.Navigation;

/// <summary>The .NAV and -LEAFPOINT.NAV files.</summary>
/// <param name="Points">The graph's points, in index order.</param>
public sealed record NavGraph(int EditorCounter, IReadOnlyList<NavPoint> Points)
{
    /// <summary>The index of the point with this id, or -1 if there is none.</summary>
    public int IndexOfId(int id)
    {
        // Searches from the end, so with duplicate ids the highest index wins.
        for (var i = Points.Count - 1; i >= 0; i--)
        {
            if (Points[i].Id == id)
                return i;
        }
        return -1;
    }
}

/// <summary>The starting point of each leaf's level tree (-LEAFPOINT.NAV: one short per leaf, -1 for
/// somewhere you can't be).</summary>
/// <param name="PointOfLeaf">The starting point of each leaf's level tree.</param>
public sealed record LeafNavTable(IReadOnlyList<short> PointOfLeaf);

/// <summary>Reads the navigation files.</summary>
public static class NavReaders
{
    public const int Signature = -666;

    private const int HeaderSize = 12;
    private const int PointSize = 32;

    public static NavGraph ParseGraph(ReadOnlyMemory<byte> file)
    {
        var bytes = new ByteReader(file, "nav graph");
        // The length check short-circuits, so the signature is read only when the whole 12-byte
        // header is there.
        if (file.Length < HeaderSize || bytes.ReadInt32() != Signature)
        {
            throw bytes.Fail($"not a navigation file (first word is not {Signature})");
        }
        var editorCounter = bytes.ReadInt32();
        var count = bytes.ReadInt32();
        // The long product keeps a huge count from overflowing. The file must be exactly 12 + 32 ×
        // count bytes; for example, 3 points make 108.
        if (count < 0 || file.Length != HeaderSize + (long)count * PointSize)
        {
            throw bytes.Fail($"size {file.Length} does not match {count} points of {PointSize} bytes");
        }
        var points = new NavPoint[count];
        for (var i = 0; i < count; i++)
        {
            // Each point is 32 bytes: position and radius as four floats (16), six short links
            // (12) and two ushorts (4).
            var position = new Vec3(bytes.ReadSingle(), bytes.ReadSingle(), bytes.ReadSingle());
            var radius = bytes.ReadSingle();
            var links = new short[6];
            for (var j = 0; j < links.Length; j++)
            {
                links[j] = bytes.ReadInt16();
                // -1 means no link. Any other value must index a point of this graph.
                if (links[j] is < -1 || links[j] >= count)
                    throw bytes.Fail($"point {i}: link {links[j]} is outside -1..{count - 1}");
            }
            points[i] = new NavPoint(position, radius, links, bytes.ReadUInt16(), bytes.ReadUInt16());
        }
        return new NavGraph(editorCounter, points);
    }

    public static LeafNavTable ParseLeafTable(ReadOnlyMemory<byte> file)
    {
        var bytes = new ByteReader(file, "leaf nav table");
        // Entries are 2-byte shorts. An empty file gives an empty table.
        if (file.Length % 2 != 0)
            throw bytes.Fail("odd length");
        var table = new short[file.Length / 2];
        for (var i = 0; i < table.Length; i++)
            table[i] = bytes.ReadInt16();
        return new LeafNavTable(table);
    }

    /// <summary>Checks a leaf table against its graph and against how many leaves the level has: one entry
    /// a leaf, each a point of the graph or -1.</summary>
    public static void Check(NavGraph graph, LeafNavTable leaves, int leafCount)
    {
        if (leaves.PointOfLeaf.Count != leafCount)
        {
            throw new ContentFormatException(
                $"leaf nav table: {leaves.PointOfLeaf.Count} entries for {leafCount} leaves");
        }
        // Same range rule as graph links: -1 or an index below the point count.
        if (leaves.PointOfLeaf.Any(p => p < -1 || p >= graph.Points.Count))
            throw new ContentFormatException("leaf nav table: an entry is not a point of the graph");
    }
}
