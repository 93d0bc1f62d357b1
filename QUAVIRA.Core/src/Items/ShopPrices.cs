using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

// ordi.cpp:840-920 `GetItemValue`. Prices for the shop screen (Buy / Sale / Repair / Identify); the general
// equipment value (`GetEquipmentValue`) is `WW.Core.Items.ItemEnchants.Value`.
public sealed class ShopPrices(IReadOnlyList<ItemKind> kinds, IReadOnlyList<short>? bodyPartShares = null)
{
    /// <summary>
    /// Without shares, sixteen zero shares are used.
    /// </summary>
    private readonly IReadOnlyList<short> _shares = bodyPartShares ?? new short[16];
    private const int NoSlot = -1;
    private const int PricedByValue = 16;
    private const int BargainAbility = 6;    // ABIL_BARGAIN
    private const int Note = 12;
    private const int Identified = 4;

    public int Price(PartyMember member, int kind, int slot, PriceFor mode)
    {
        var k = kinds[kind];
        int price = k.Price;
        bool merchant = member.HasTrait(Trait.Merchant);
        short bargain = member.Abilities[BargainAbility];
        switch (mode)
        {
            case PriceFor.Buy:
                int charges = Sum(k.Charges);
                if (k.Category == Note) price = charges;   // "you pay for exactly what you get back"
                else if ((k.Flags & PricedByValue) != 0) price *= charges;
                // Example: bargain 15 on 200 gives 80 * 200 / 100 = 160. The floor below turns any
                // price of zero or less into 1.
                if (merchant) price = ((95 - bargain) * price) / 100;   // (95 - ability)% of the price
                return price < 1 ? 1 : price;

            case PriceFor.Sale:
                // Without a slot, the list price is halved and then gets the merchant bonus.
                // Charges, condition and identification are not considered.
                if (slot != NoSlot)
                {
                    var item = member.Items[slot];
                    if (k.Category == Note) price = item.Charges;
                    else
                    {
                        if ((k.Flags & PricedByValue) != 0) price *= item.Charges;
                        price += EnchantValue(member, kind, slot);
                        int max = Sum(k.Durability);
                        if (max > 0) price = item.Condition * price / max;
                        if ((item.Flags & Identified) == 0) price /= 2; // an unknown item sells at half
                    }
                }
                price /= 2;                                      // the shop keeps half
                if (!merchant) return price;
                // Example: bargain 15 on a halved price of 50 gives 120 * 50 / 100 = 60. A
                // merchant can get back more than half.
                return ((bargain + 105) * price) / 100;          // (ability + 105)% of the halved price

            case PriceFor.Repair:
                if (slot == NoSlot) return price;
                price += EnchantValue(member, kind, slot);
                int full = Sum(k.Durability);
                // Example: price 100 at condition 15 of 20 gives 100 - 75 = 25, and 31 after the
                // 1.25 step.
                if (full > 0) price -= member.Items[slot].Condition * price / full;   // only the wear is paid for
                price = X87.Chop(price * 1.25);                  // `(int)` truncates, matching C++ float->int
                if (merchant) price = ((95 - bargain) * price) / 100;   // each bargain point under 95 saves 1%
                // A kind without durability costs 0 to repair, whatever was computed above.
                return full > 0 ? price : 0;

            case PriceFor.Identify:
                // A quarter of the list price: 100 becomes 25, and 3 becomes 0.
                price /= 4;
                if (!merchant) return price;
                return ((95 - bargain) * price) / 100;
        }
        return price;
    }

    private static int Sum(Dice dice) => dice.Count * dice.Sides + dice.Bonus;

    private int EnchantValue(PartyMember member, int kind, int slot)
        => ItemEnchants.Value(member, kinds[kind], slot, _shares);   // the shared `ItemEnchants.Value`
}
