using System.Collections.ObjectModel;

namespace QUAVIRA.Core.Items;

// omisc.h:856-867 `ItemsDeath`: one list of the shop's stock.
public sealed class ShopList
{
    public const int Entries = 256;                       // SHOPITEMS
    public const int PerPage = 5;                        // `itemsperlist`

    public short[] Ids { get; } = new short[Entries];            // SLOT_SHOP_ID
    public short[] Pads { get; } = new short[Entries];           // SLOT_SHOP_PAD
    public int[] Counts { get; } = new int[Entries];            // SLOT_SHOP_COUNT
    public short[] Identified { get; } = new short[Entries];     // SLOT_SHOP_ID_FLAG

    /// <summary>
    /// The identified flags are not cleared and keep their earlier values.
    /// </summary>
    public void Clear()
    {
        Array.Clear(Ids);
        Array.Clear(Pads);
        Array.Clear(Counts);
    }

    // The entries holding an item, in list order.
    public IEnumerable<int> Present()
        => Enumerable.Range(0, Entries).Where(e => Ids[e] > 0);

    /// <summary>
    /// Seven present entries give (7 - 1) / 5 = 1. An empty list gives (0 - 1) / 5 = 0, because C#
    /// division truncates toward zero.
    /// </summary>
    public int LastPage() => (Present().Count() - 1) / PerPage;
    public IReadOnlyList<int> Shown(int page)
    {
        var entries = new List<int>();
        // Pages count present entries, not array indexes, so gaps in the arrays never leave holes
        // in a page.
        entries.AddRange(Present().Skip(page * PerPage).Take(PerPage));
        return new ReadOnlyCollection<int>(entries);
    }
}

// The whole `ItemsDeath` as the engine holds it (ordi.cpp:219-233). List 3 is scratch.
public sealed class ShopStock
{
    public const int Lists = 4;          // DEATH_LISTS
    public const int Scratch = 3;        // DEATH_SCRATCH

    /// <summary>
    /// Exactly Lists (4) lists. Index Scratch is the fourth one.
    /// </summary>
    public ShopList[] List { get; } = [new(), new(), new(), new()];
    public int[] Slots { get; } = new int[ShopList.Entries];
}
