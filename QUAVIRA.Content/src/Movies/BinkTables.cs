using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace QUAVIRA.Content.Movies;

/// <summary>The tables a movie is decoded with, read out of the game's copy of the Bink player: for each of the sixteen Huffman trees, which symbol a prefix means and how long its code is</summary>
public sealed class BinkTables
{
    /// <summary>The player library the tables are read from</summary>
    public const string PlayerFile = "binkw32.dll";

    /// <summary>
    /// Sixteen trees, each spelling one of sixteen symbols, so a symbol fits in a nibble.
    /// </summary>
    public const int Leaves = 16;
    internal const int BlockPlaces = 8 * 8;
    public const int LongestCode = 7;
    private const uint TreeTablesAt = 0x10036030;                   // a pointer a tree to its lookup table
    private const uint TreeBitsAt = 0x100339D8;                     // the bits each tree looks up, one byte a tree
    private const uint FillOrdersAt = 0x100331F8;                   // BlockPlaces bytes a tree
    private const uint ScanAt = 0x1003A7DC;                         // the order the places are filled in
    private const uint IntraAt = 0x1002F1EC;                        // the factors of an intra frame
    private const uint InterAt = 0x100311EC;                        // the factors of an inter frame
    private const string KnownTablesHash = "C8E75887069B591C497BDEB30145F740222FFF806998EE6D39E2E50E31C49192";

    internal static ReadOnlySpan<byte> TypeRuns => [4, 8, 12, 32];

    internal ImmutableArray<byte> LeafByBits { get; }               // 128 entries a tree: for seven peeked bits, the code's length (high nibble) and symbol (low nibble)
    internal ImmutableArray<byte> FillOrders { get; }               // BlockPlaces bytes a tree
    internal ImmutableArray<byte> Scan { get; }                     // BlockPlaces bytes, the order the places are filled in
    internal ImmutableArray<int> Intra { get; }                     // BlockPlaces factors across sixteen
    internal ImmutableArray<int> Inter { get; }

    private BinkTables(ImmutableArray<byte> leafByBits, ImmutableArray<byte> fillOrders, ImmutableArray<byte> scan, ImmutableArray<int> intra, ImmutableArray<int> inter) =>
        (LeafByBits, FillOrders, Scan, Intra, Inter) = (leafByBits, fillOrders, scan, intra, inter);

    /// <summary>Reads the tables out of the player library's bytes, and checks them against the known ones</summary>
    public static BinkTables FromPlayer(byte[] dll)
    {
        var image = new PlayerImage(dll);
        var treeBits = image.Read(TreeBitsAt, Leaves);
        // Sixteen four-byte pointers, one for each tree: 16 × 4 = 64 bytes, which is why
        // BlockPlaces serves as the count here.
        var treeAt = image.Read(TreeTablesAt, BlockPlaces);
        var trees = new byte[Leaves][];
        for (var t = 0; t < Leaves; t++)
        {
            // A length from 1 to 7 keeps a tree within the seven peeked bits and its table read
            // within 128 bytes. Anything else means the library is a different build.
            if (treeBits[t] is >= 1 and <= LongestCode)
            {
                // The pointer is a virtual address in the library, so it is read back through the
                // image rather than used as a file offset.
                trees[t] = image.Read(BinaryPrimitives.ReadUInt32LittleEndian(treeAt.AsSpan(t * 4)), 1 << treeBits[t]);
            }
            else
            {
                throw image.Unknown($"tree {t} looks up {treeBits[t]} bits");
            }
        }
        // Sixteen trees of 64 places each: 1,024 bytes.
        var fillOrders = image.Read(FillOrdersAt, 16 * 64);
        var scan = image.Read(ScanAt, BlockPlaces);
        // Sixteen tables of 64 four-byte factors: 4,096 bytes, turned into little-endian ints by
        // Factors.
        var intra = image.Read(IntraAt, 16 * 64 * 4);
        var inter = image.Read(InterAt, 16 * 64 * 4);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The hash runs over the raw bytes in exactly this order, from the tree bits to the inter
        // factors. Reordering, adding or dropping a table changes it.
        foreach (var table in new[] { treeBits }.Concat(trees).Append(fillOrders).Append(scan).Append(intra).Append(inter))
        {
            digest.AppendData(table);
        }
        // Convert.ToHexString writes upper-case digits, as the constant is written.
        if (Convert.ToHexString(digest.GetHashAndReset()) != KnownTablesHash)
        {
            throw image.Unknown("its tables differ");
        }
        var leafByBits = new byte[Leaves * 128];                    // seven bits a lookup, whatever a tree's own length
        for (var leaf = 0; leaf < Leaves; leaf++)
        {
            for (var bits = 0; bits < 128; bits++)
            {
                // Only a tree's own low bits pick its entry, so a short table repeats across the
                // 128. For a 4-bit tree, peeked bits 0x5A and 0x0A both take entry 0xA.
                leafByBits[(leaf << 7) | bits] = trees[leaf][bits & ((1 << treeBits[leaf]) - 1)];
            }
        }
        return new BinkTables(leafByBits.ToImmutableArray(), fillOrders.ToImmutableArray(), scan.ToImmutableArray(),
            Factors(intra), Factors(inter));
    }

    private static ImmutableArray<int> Factors(byte[] bytes) => Enumerable.Range(0, bytes.Length / 4)
        .Select(i => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(i * 4))).ToImmutableArray();

    /// <summary>A 32-bit Windows library's sections, to read its data by virtual address</summary>
    private sealed class PlayerImage
    {
        private const int SectionBytes = 40;
        private const int HeadBytes = 24 + 224;                     // the signature, the file header and a 32-bit optional header

        private readonly byte[] _dll;
        private readonly uint _base;
        private readonly (uint VirtualAddress, uint VirtualSize, uint FileAt)[] _sections;

        public PlayerImage(byte[] dll)
        {
            _dll = dll;
            // The PE header's offset sits at byte 60, so a file under 64 bytes cannot hold it.
            var pe = dll.Length >= 64 ? BinaryPrimitives.ReadInt32LittleEndian(dll.AsSpan(60)) : -1;
            // Bounding pe by HeadBytes keeps every header field read below inside the array.
            if (pe < 0 || pe > dll.Length - HeadBytes || dll[0] != 'M' || dll[1] != 'Z'
                || BinaryPrimitives.ReadUInt32LittleEndian(dll.AsSpan(pe)) != 0x0000_4550u /*PE\0\0*/
                || BinaryPrimitives.ReadUInt16LittleEndian(dll.AsSpan(pe + 24)) != 0x10Bu /*PE32*/)
            {
                throw Unknown("it is no 32-bit Windows library");
            }
            // The image base sits 28 bytes into a PE32 optional header. Read takes addresses
            // relative to it.
            _base = BinaryPrimitives.ReadUInt32LittleEndian(dll.AsSpan(pe + 24 + 28));
            var count = BinaryPrimitives.ReadUInt16LittleEndian(dll.AsSpan(pe + 6));
            // The section table follows the optional header, whose size is the file header's field
            // at pe + 20.
            var table = pe + 24 + BinaryPrimitives.ReadUInt16LittleEndian(dll.AsSpan(pe + 20));
            if (table + (count * SectionBytes) > dll.Length)
            {
                throw Unknown("its section table is cut short");
            }
            _sections = Enumerable.Range(0, count)
                .Select(i => Section(dll.AsSpan(table + (i * SectionBytes))))
                .ToArray();
        }

        public byte[] Read(uint address, int count)
        {
            // Widened to long so an address below the base comes out negative and matches no
            // section instead of wrapping.
            var at = (long)address - _base;
            foreach (var (virtualAddress, virtualSize, fileAt) in _sections)
            {
                // A run must lie inside one section and inside the file's bytes. A run straddling
                // two sections is not found.
                if (at >= virtualAddress && at + count <= virtualAddress + virtualSize && fileAt + (at - virtualAddress) + count <= _dll.Length)
                {
                    return _dll.AsSpan((int)(fileAt + (at - virtualAddress)), count).ToArray();
                }
            }
            throw Unknown($"nothing is at 0x{address:X8}");
        }

        public ContentFormatException Unknown(string why) =>
            new($"{PlayerFile} is not the version of RAD's Bink player the game ships ({why}): the movies are decoded with its tables");

        /// <summary>
        /// Offset 16 of a section entry is the size of its data in the file, so reads are bounded
        /// by the bytes stored.
        /// </summary>
        private static (uint VirtualAddress, uint VirtualSize, uint FileAt) Section(ReadOnlySpan<byte> entry) =>
            (BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]), BinaryPrimitives.ReadUInt32LittleEndian(entry[16..]), BinaryPrimitives.ReadUInt32LittleEndian(entry[20..]));
    }
}
