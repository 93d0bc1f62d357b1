using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Core.Items;

/// <summary>
/// A merchant's stock, prices and purse, and a member's buying, selling and giving.
/// </summary>
/// <remarks>
/// Each trade warms the member's attitude to the merchant's species, clamped to -100..100.
/// </remarks>
public sealed class NpcTrade
{
    private readonly NpcTalk _npc;
    private readonly IReadOnlyList<ItemKind> _kinds;
    private readonly TreasureRules _treasure;
    private readonly GameRandom _random;
    private readonly INpcTradeSeams _seams;

    /// <summary>The merchant's stock capacity.</summary>
    public const int StockSize = 8;

    /// <summary>The limit of the first treasure list's filling.</summary>
    public const int FirstRecordLimit = 6;

    /// <summary>The stop time set by a purchase or a sale.</summary>
    private const int ActHoldMs = 60_000;

    /// <summary>The percent scale.</summary>
    private const int Percent = 100;

    /// <summary>The haggler's payment percentage base.</summary>
    private const int HagglerBase = 95;

    /// <summary>The ability a haggler's price reads.</summary>
    private const int HaggleAbility = 6;

    /// <summary>The least resale percentage of the price paid.</summary>
    private const int ResalePercent = 125;

    /// <summary>The merchant's reactions to an item and to gold.</summary>
    private const int ActSold = 4;
    private const int ActGold = 7;

    /// <summary>The purse entry marker.</summary>
    private const int PurseEntry = -1;

    /// <summary>The attitude's floor.</summary>
    private const int Coldest = -100;

    /// <summary>The attitude's ceiling.</summary>
    private const int Warmest = 100;

    /// <summary>The last stock entry, where an article past the limit is placed.</summary>
    private const int LastEntry = 7;

    /// <summary>Hands the talk state, the item kind catalogue, the treasure rules, the random source and the seams.</summary>
    public NpcTrade(NpcTalk npc, IReadOnlyList<ItemKind> kinds, TreasureRules treasure, GameRandom random, INpcTradeSeams seams)
    {
        _npc = npc;
        _kinds = kinds;
        _treasure = treasure;
        _random = random;
        _seams = seams;
    }

    /// <summary>
    /// The slots to show in a trade. Mode 0 is the trader's stock, mode 1 the member's own inventory.
    /// </summary>
    /// <remarks>
    /// An empty list where the trader is missing or no NPC, or the mode is neither. Kinds of category 12 or with flag
    /// 0x800 are passed over, and in mode 1 so are items with flag 8.
    /// </remarks>
    public static List<int> ShopSlots(Creature? trader, PartyMember member, IReadOnlyList<ItemKind> kinds, int mode)
    {
        List<int> slots = [];
        // Only modes 0 and 1 are shown, and a trader with no NPC record shows nothing.
        if (trader?.Npc is null || mode is < 0 or > 1)
        return slots;
        // Mode 0 reads the 8 stock entries, mode 1 the 56 pack slots.
        int count = mode == 0 ? NpcTrade.StockSize : 56;
        for (int slot = 0;slot < count;slot++)
        {
            short item = mode == 0 ? trader.NpcStock[slot] : member.Items[slot].Id;
            // Empty entries and negative ids, which come from the second treasure list, are not
            // shown.
            if (item <= 0)
            continue;
            if (kinds[item].Category != 12 && (kinds[item].Flags & 0x800) == 0)
            if (mode == 0 || (member.Items[slot].Flags & 8) == 0)
            slots.Add(slot);
        }

        return slots;
    }

    /// <summary>
    /// The kind's stock price: the catalogue price, times the charges (count times sides plus bonus) where the kind
    /// has flag 16, scaled by the merchant's sell percentage with a floor of 1 on a priced kind.
    /// </summary>
    public int ItemPrice(NpcMind mind, int kind)
    {
        ItemKind item = _kinds[kind];
        int price = item.Price;
        if ((item.Flags & 16) != 0)
        price *= item.Charges.Count * item.Charges.Sides + item.Charges.Bonus;
        // A sell percentage of 0 or below leaves the price unscaled.
        if (mind.SellPercent > 0)
        {
            price = price * mind.SellPercent / Percent;
            // Integer division can round to 0, so a priced kind is kept at 1; e.g. price 1 at 50
            // percent.
            if (price < 1 && item.Price != 0)
            price = 1;
        }

        return price;
    }

    /// <summary>
    /// What the merchant pays for a member's item: double its sale price, scaled by the buy percentage; the part beyond
    /// the merchant's purse counts only a tenth.
    /// </summary>
    public int SellPrice(NpcMind mind, int member, int slot)
    {
        int itemId = _npc.Record(member).Items[slot].Id;
        if (itemId == 0)
        return 0;
        // The sale price is doubled before the buy percentage is applied.
        int price = _seams.SalePrice(member, itemId, slot) * 2;
        if (mind.BuyPercent > 0)
        price = mind.BuyPercent * price / Percent;
        // Only a tenth of the price beyond the purse is paid; e.g. price 300 with a purse of 100
        // gives 120.
        return price <= mind.Purse ? price : (price - mind.Purse) / 10 + mind.Purse;
    }

    /// <summary>
    /// Clears the stock and fills it from two treasure lists: the first up to <see cref="FirstRecordLimit"/> entries,
    /// the second, stocked as negative ids, up to <see cref="StockSize"/>.
    /// </summary>
    public void LoadStock(Creature creature, IReadOnlyList<TreasureEntry>? first, IReadOnlyList<TreasureEntry>? second)
    {
        // Stock and prices are cleared before the record check, so a creature with no NPC record
        // is left empty when the fault is thrown.
        Array.Clear(creature.NpcStock);
        Array.Clear(creature.NpcPrices);
        NpcMind mind = creature.Mind ?? throw new ScriptFault("stock for a creature with no NPC record");
        int count = 0;
        if (first is not null)
        count = Fill(creature, mind, first, count, FirstRecordLimit, 1);
        if (second is not null)
        Fill(creature, mind, second, count, StockSize, -1);
    }

    /// <summary>
    /// Fills the stock from one treasure list. An entry is taken when its chance passes, else on a coin toss. Kind 2
    /// places one kind, or a random run of consecutive kinds each at its chance; kind 3 places a kind drawn from the
    /// lists. Returns the new count.
    /// </summary>
    private int Fill(Creature creature, NpcMind mind, IReadOnlyList<TreasureEntry> entries, int count, int limit, int sign)
    {
        foreach (TreasureEntry record in entries)
        {
            // An entry with a nonzero kind passes on its chance roll; otherwise a coin toss
            // decides. Kinds other than 2 and 3 are then skipped.
            if (!(record.Kind != 0 && _random.Next(100) < record.Chance) && _random.Next(2) == 0)
            continue;
            switch (record.Kind)
            {
                case 2:
                {
                    // Values 0 and 1 multiply to the run length; with a zero run and a nonzero
                    // kind, that single kind is placed.
                    int sets = record.Values[0] * record.Values[1];
                    int kind = record.Values[2];
                    if (sets == 0 && kind != 0)
                    {
                        count = Place(creature, mind, kind, count, limit, sign);
                    }
                    else
                {
                    // A run starts one kind past values[2], takes each kind on its own chance
                    // roll, and stops at the limit. Unlike Place, it never falls back to the last
                    // entry.
                    for (int times = _random.Next(sets) + 1;times != 0 && count < limit;times--)
                    {
                        kind++;
                        if (_random.Next(100) < record.Chance)
                    {
                        creature.NpcStock[count] = (short)(sign * kind);
                        creature.NpcPrices[count] = ItemPrice(mind, kind);
                        count++;
                    }
                    }
                }

                    break;
                }
                case 3:
                {
                    // FromLists gets a copy of the values, so any change it makes stays out of the
                    // treasure record.
                    int kind = _treasure.FromLists((int[])record.Values.Clone(), record.ChanceFirst, record.ChanceSecond);
                    if (kind != 0)
                    count = Place(creature, mind, kind, count, limit, sign);
                    break;
                }
                default:
                continue;
            }
        }

        return count;
    }

    /// <summary>Places one kind: at the count while under the limit, else into the last entry when the kind is an article (flag 1).</summary>
    private int Place(Creature creature, NpcMind mind, int kind, int count, int limit, int sign)
    {
        if (count < limit)
        {
            creature.NpcStock[count] = (short)(sign * kind);
            creature.NpcPrices[count] = ItemPrice(mind, kind);
            return count + 1;
        }

        // At the limit only an article (flag 1) is placed, overwriting entry 7; any other kind is
        // dropped.
        if ((_kinds[kind].Flags & 1) != 0)
        {
            creature.NpcStock[LastEntry] = (short)(sign * kind);
            creature.NpcPrices[LastEntry] = ItemPrice(mind, kind);
        }

        return count;
    }

    /// <summary>The price a member pays for an entry: the stock price, lowered for a haggler (95 percent less the ability), floored at 1 on a priced entry.</summary>
    public int BuyPrice(Creature creature, int member, int entry)
    {
        int price = creature.NpcPrices[entry];
        if (_seams.Traits.TraitUsable(member, 34))
        {
            // e.g. ability 15 and price 200 give (95 - 15) * 200 / 100 = 160.
            price = (HagglerBase - _npc.Record(member).Abilities[HaggleAbility]) * price / Percent;
            if (price < 1 && creature.NpcPrices[entry] > 0)
            price = 1;
        }

        return price;
    }

    /// <summary>
    /// A member buys a stock entry: refused when nothing is stocked there or the member cannot pay; otherwise the gold
    /// goes to the merchant's purse, the item to the member, the entry is emptied and the attitude warms.
    /// </summary>
    public bool Buy(int npcSlot, int member, int entry)
    {
        // The stop time is set before any refusal, so a refused purchase also sets it.
        _npc.StopTime = ActHoldMs;
        Creature creature = _npc.Creatures[npcSlot];
        NpcMind mind = creature.Mind;
        if (mind is null)
        return false;
        int item = creature.NpcStock[entry];
        // Empty entries and negative second-list entries cannot be bought.
        if (item <= 0)
        return false;
        PartyMember characterRecord = _npc.Record(member);
        int price = BuyPrice(creature, member, entry);
        if (price > characterRecord.Gold)
        {
            _seams.CannotPay(member);
            return false;
        }

        _seams.Line(TradeLine.Bought, member, item, price);
        _seams.Gold(member, -price);
        _seams.GiveItem(member, item);
        mind.Purse += price;
        creature.NpcStock[entry] = 0;
        creature.NpcPrices[entry] = 0;
        _seams.TellStock(npcSlot, entry, 0, 0);
        // Warmth grows with the price paid: a random share of a 25th of the price, plus 1.
        Warm(creature, member, _random.Next(price / 25) + 1);
        return true;
    }

    /// <summary>
    /// A member sells an item: refused when the merchant has no entry for it; otherwise the member is paid from the
    /// purse, the item goes into the stock at its resale price.
    /// </summary>
    public bool Sell(int npcSlot, int member, int slot)
    {
        _npc.StopTime = ActHoldMs;
        Creature creature = _npc.Creatures[npcSlot];
        NpcMind mind = creature.Mind;
        if (mind is null)
        return false;
        InventoryItem item = _npc.Record(member).Items[slot];
        int kind = item.Id;
        if (kind == 0)
        return false;
        int entry = EntryFor(creature, mind, item);
        if (entry < 0)
        {
            _seams.Line(TradeLine.NotWanted, member, kind, 0);
            return false;
        }

        int price = SellPrice(mind, member, slot);
        // The member may be owed more than the purse holds, so the purse is floored at 0 while the
        // member still gets the whole price.
        mind.Purse -= price;
        if (mind.Purse < 0)
        mind.Purse = 0;
        _seams.Gold(member, price);
        _seams.RemoveItem(member, slot);
        _seams.NpcReacts(npcSlot, member, ActSold, kind);
        // A sold item is stocked with a positive id, so it shows in the shop and can be bought
        // back.
        creature.NpcStock[entry] = (short)kind;
        // A sold item is resold at no less than 125 percent of what was paid.
        creature.NpcPrices[entry] = Resale(mind, price);
        _seams.TellStock(npcSlot, entry, creature.NpcStock[entry], creature.NpcPrices[entry]);
        _seams.Line(TradeLine.Sold, member, kind, price);
        return true;
    }

    /// <summary>
    /// A member gives an item to a living merchant: gold (category 12) goes to the purse, another item into the stock
    /// at its resale price. False where nothing is given. The attitude warms.
    /// </summary>
    public bool Give(int npcSlot, int member, int slot)
    {
        Creature creature = _npc.Creatures[npcSlot];
        NpcMind mind = creature.Mind;
        if (mind is null || creature.DeathState != DeathStates.Alive)
        return false;
        InventoryItem[] items = _npc.Record(member).Items;
        int item = items[slot].Id;
        if (item == 0)
        return false;
        int price;
        // A gold item (category 12) carries its amount in Charges.
        if (_kinds[item].Category == 12)
        {
            price = items[slot].Charges;
            _seams.NpcReacts(npcSlot, member, ActGold, price);
            mind.Purse += price;
            _seams.RemoveItem(member, slot);
            _seams.TellStock(npcSlot, PurseEntry, 0, 0);
        }
        else
        {
            int entry = EntryFor(creature, mind, items[slot]);
            if (entry < 0)
            return false;
            price = Resale(mind, SellPrice(mind, member, slot));
            _seams.NpcReacts(npcSlot, member, ActSold, item);
            _seams.RemoveItem(member, slot);
            creature.NpcStock[entry] = (short)item;
            creature.NpcPrices[entry] = price;
            _seams.TellStock(npcSlot, entry, creature.NpcStock[entry], price);
        }
        // A gift warms more than a purchase: a random share of a tenth of the price, plus 2.
        Warm(creature, member, _random.Next(price / 10) + 2);
        return true;
    }

    /// <summary>The resale price: the sell percentage of the price paid, at least 125 percent.</summary>
    private static int Resale(NpcMind mind, int price) => (mind.SellPercent < ResalePercent ? price * ResalePercent : mind.SellPercent * price) / Percent;

    /// <summary>
    /// The stock entry a traded item goes into: the first empty entry; failing that, for an article the merchant wants,
    /// the cheapest non-article entry of the second list, else the cheapest of the first. -1 where there is none, the
    /// item has flag 8, or it is an article the merchant does not want.
    /// </summary>
    private int EntryFor(Creature creature, NpcMind mind, InventoryItem item)
    {
        // Flag 1 marks an article, and an article missing from the merchant's sell list is
        // refused.
        bool valueless = (_kinds[item.Id].Flags & 1) != 0;
        if (valueless && Array.IndexOf(mind.SellList, item.Id) < 0)
        return -1;
        if ((item.Flags & 8) != 0)
        return -1;
        int firstNonvalueless = -1;
        int firstNonvalueKind = -1;
        int lowestCost = -1;
        int lowestCostKind = -1;
        for (int entry = 0;entry < StockSize;entry++)
        {
            int idsIn = creature.NpcStock[entry];
            // Any empty entry is taken first.
            if (idsIn == 0)
            return entry;
            int kind = idsIn < 0 ? -idsIn : idsIn;
            // Articles already in stock are never displaced.
            if ((_kinds[kind].Flags & 1) != 0)
            continue;
            // Positive ids and negative second-list ids track their cheapest entry separately.
            if (idsIn > 0 && (firstNonvalueless == -1 || _kinds[kind].Price < _kinds[firstNonvalueKind].Price))
            {
                firstNonvalueless = entry;
                firstNonvalueKind = kind;
            }
            else if (idsIn <= 0 && (lowestCost == -1 || _kinds[kind].Price < _kinds[lowestCostKind].Price))
            {
                lowestCost = entry;
                lowestCostKind = kind;
            }
        }

        // With every entry full, only an article may displace a stocked item. It replaces the
        // cheapest second-list entry, else the cheapest positive one.
        if (!valueless)
        return -1;
        return lowestCost < 0 ? firstNonvalueless : lowestCost;
    }

    /// <summary>Raises the member's attitude to the trader's species by the given amount, clamped -100..100, and tells the registers.</summary>
    private void Warm(Creature creature, int member, int by)
    {
        int species = creature.Species;
        PartyMember characterRecord = _npc.Record(member);
        int attitude = characterRecord.Attitudes[species] + by;
        // The attitude is clamped to -100..100 before narrowing to sbyte, so it never wraps.
        characterRecord.Attitudes[species] = (sbyte)(attitude < Coldest ? Coldest : attitude > Warmest ? Warmest : attitude);
        _seams.TellRegisters(species, member);
    }
}
