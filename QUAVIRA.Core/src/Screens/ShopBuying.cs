using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// Buying from a shop list: the price, the gold, whether the member may use the item
/// and room in the pack.
/// </summary>
public sealed class ShopBuying(ShopPrices prices, Equipment equipment, IReadOnlyList<ItemKind> kinds)
{
    private const int NoGold = 900;
    private const int NotUsable = 903;
    private const int NoRoom = 909;
    private const int Bought = 700;

    public bool Buy(ShopList list, int entry, TownBuilding building)
    {
        int member = building.Party.Steered;
        return Buy(list, entry, building.Steered, building.Inventory, n => building.Talk.Button(member, n), (n, kind) => building.Talk.ItemButton(member, n, kind));
    }

    /// <summary>
    /// Buys one of the entry's items for the member; an entry of category 12 is dropped
    /// from the list instead.
    /// </summary>
    public bool Buy(ShopList list, int entry, PartyMember member, Inventory inventory, Action<int> button, Action<int, int> itemButton)
    {
        short kind = list.Ids[entry];
        // Slot -1, since the item is not owned yet.
        int cost = prices.Price(member, kind, -1, PriceFor.Buy);
        if (cost > member.Gold)
        {
            button(NoGold);
            return false;
        }
        if (!equipment.MayUse(member, kind))
        {
            button(NotUsable);
            return false;
        }
        // Checked after the gold and use checks, so a category 12 entry is dropped with no gold
        // spent and no message.
        if (kinds[kind].Category == 12)
        {
            list.Ids[entry] = 0;
            list.Counts[entry] = 0;
            return false;
        }
        // Gold is taken only after the pack takes the item, so a full pack costs nothing.
        if (inventory.Give(member, -1, kind, ItemSource.Whole, null, out int _) > -1)
        {
            inventory.TakeGold(member, -1, cost);
            int stock = list.Counts[entry];
            // A count of 0 or less is left alone and the entry stays. Buying the last of a counted
            // stock empties the entry.
            if (stock > 0)
            {
                list.Counts[entry] = stock - 1;
                if (stock == 1)
                {
                    list.Ids[entry] = 0;
                }
            }
            itemButton(Bought, kind);
            return true;
        }
        button(NoRoom);
        return false;
    }
}
