using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

public static class TownStockFile
{
    // The stock file's name: the prefix and the town number in two digits.
    public static string Name(string prefix, int town) => $"{prefix}{town:00}.DAT";

    // Seeds the first stock and marks nothing identified, then loads the file;
    // a missing file is written from the seeded stock.
    public static void Open(ShopList stock, IReadOnlyList<(short Item, int Count)> first, IShopFiles files, string name)
    {
        Shipyard.Create(stock, first);
        // The seeding and the identified marks come before the load, so a loaded file replaces
        // them.
        Array.Fill(stock.Identified, (short)-1);
        if (!files.Load(name, stock))
            files.Save(name, stock);
    }

    // A dropped item goes into the shop's stock unless it is empty, broken,
    // worthless or a work item; the stock file is saved afterwards.
    public static bool Dropped(InventoryItem item, IReadOnlyList<ItemKind> kinds, ShopList stock,
        IReadOnlyList<(short Item, int Count)> first, IShopFiles files, string name)
    {
        // Id 0 is checked first, so an empty item never indexes kinds. Bit 8 of Flags, a zero or
        // negative price and category 12 all refuse the item.
        if (item.Id == 0 || (item.Flags & 8) != 0 || kinds[(int)item.Id].Price <= 0 || kinds[(int)item.Id].Category == 12)
            return false;
        // The stock is reloaded from its file before adding, so the saved file holds the dropped
        // item.
        Open(stock, first, files, name);
        ShopSelling.Stock(stock, item.Id);
        files.Save(name, stock);
        return true;
    }
}
