namespace QUAVIRA.Content.ExeTables;

/// <summary>The table the group-mining meta resource's group ids index: sixteen rows of six
/// item/placement-chance word pairs each.</summary>
public static class MineGroupTableReader
{
    private const uint Table = 6214100;

    public static MineGroupTable Read(ExeImage exe)
    {
        // 16 groups × 6 pairs × 4 bytes = 384 bytes.
        var reader = exe.ReaderAt(Table, MineGroupTable.Count * MineGroupTable.ItemsPerGroup * 4);
        var groups = new List<IReadOnlyList<(short, short)>>();
        for (var i = 0; i < MineGroupTable.Count; i++)
        {
            var items = new List<(short Item, short Chance)>();
            // Tuple elements are read left to right: the item word first, then its chance.
            for (var m = 0; m < MineGroupTable.ItemsPerGroup; m++) items.Add((reader.ReadInt16(), reader.ReadInt16()));
            groups.Add(items);
        }
        return new MineGroupTable(groups);
    }
}
