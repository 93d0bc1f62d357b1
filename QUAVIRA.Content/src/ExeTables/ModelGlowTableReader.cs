using System.Numerics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// The 20-byte glow entries and the chain walk (Models.cpp 0041bec0/0041bf40). Thirty-three
/// entries at 6196208: picture at +0, archive size at +2, position at +6, next chain index
/// at +18. The walk starts at the extension's value and stops at next == 0, at an index
/// outside the table, or after as many steps as the table has entries.
/// </summary>
public static class ModelGlowTableReader
{
    private const uint Address = 6196208;
    /// <summary>
    /// 2 picture + 4 size + 12 position + 2 next = 20 bytes.
    /// </summary>
    private const int EntrySize = 020;

    /// <summary>How many entries the single-glow branch scans.</summary>
    public const int Count = 33;

    /// <summary>The thirty-three entries, in table order.</summary>
    public static IReadOnlyList<ModelGlowEntry> Read(ExeImage exe)
    {
        var reader = exe.ReaderAt(Address, 33 * EntrySize);
        var entries = new ModelGlowEntry[Count];
        for (var i = 0; i < Count; i++)
        {
            var picture = reader.ReadInt16();
            var size = reader.ReadInt32();
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            entries[i] = new ModelGlowEntry(picture, size, position, reader.ReadInt16());
        }
        return entries;
    }

    /// <summary>
    /// The glow chain of a model: the entries the located alpha-effect extension and its next
    /// extensions reach (UID 0x17 carries the index; case 0x17 of 0041bf40 walks the chain
    /// from each). Values outside the table are not followed, and each walk takes at most as
    /// many steps as there are entries.
    /// </summary>
    public static IReadOnlyList<ModelGlowEntry> Chain(
        IReadOnlyList<ModelExtension> extensions, IReadOnlyList<ModelGlowEntry> glows, int firstExtension)
    {
        var chained = new List<ModelGlowEntry>();
        // Index 0 ends the extension walk, so extension 0 is never visited, even when passed as
        // the first.
        for (var e = firstExtension; e != 0 && e < extensions.Count; e = extensions[e].Next)
        {
            // A skipped extension still has its Next followed.
            if (extensions[e].Kind != ModelExtensionKind.AlphaEffect) continue;
            int glow = extensions[e].Value;
            // The step cap bounds a cyclic chain. A loop such as 3→5→3 adds at most 33 entries per
            // extension instead of running forever.
            for (var steps = 0; steps < glows.Count && glow >= 0 && glow < glows.Count; steps++)
            {
                chained.Add(glows[glow]);
                glow = glows[glow].Next;
                // The entry is added before this check, so glow 0 is reachable only as a starting
                // value, never through Next.
                if (glow == 0) break;
            }
        }
        return chained;
    }
}
