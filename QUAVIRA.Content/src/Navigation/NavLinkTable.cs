using QUAVIRA.Content.Records;

namespace QUAVIRA.Content.Navigation;

/// <summary>
/// One decoded 8-byte link between two nav points: each side a BSP and a nav point in it, a BSP of
/// -1 standing for the open terrain and its outdoor point.
/// </summary>
public sealed record NavLink
{
    public required int Id { get; init; }

    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    public required short BspA { get; init; }
    public required short NavPointA { get; init; }
    public required short BspB { get; init; }
    public required short NavPointB { get; init; }
}

/// <summary>
/// Decodes D6Linknn.dat, one spoke's links between its interiors and the open terrain.
/// </summary>
public static class NavLinkTable
{
    private const int RecordSize = 8;

    public static RecordTable<NavLink> Parse(ReadOnlyMemory<byte> file)
        => FixedRecordFile.Parse(file, RecordSize, "D6LINK.DAT", Decode);

    private static NavLink Decode(int id, ReadOnlyMemory<byte> bytes)
    {
        var reader = new ByteReader(bytes, $"D6LINK.DAT record {id}");

        // The A side's BSP and point, then the B side's: four Int16s filling all 8 bytes.
        short bspA = reader.ReadInt16();
        short navPointA = reader.ReadInt16();
        short bspB = reader.ReadInt16();
        short navPointB = reader.ReadInt16();

        return new NavLink
        {
            Id = id,
            RecordBytes = bytes,
            BspA = bspA,
            NavPointA = navPointA,
            BspB = bspB,
            NavPointB = navPointB,
        };
    }
}
