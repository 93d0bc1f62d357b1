using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Items;

// TreasureList1 cpp:228-1899 `Treasure`, stripped to its fight-relevant core: a monster's corpse
// hands over loot rolled from its class's two tables.
public sealed class TreasureRules
{
    private const int Entries = 10, LootSlots = 4;
    private const int Percent = 100;

    private readonly IReadOnlyList<TreasureList> _lists;
    private readonly ItemMaker _maker;
    private readonly GameRandom _random;

    public TreasureRules(IReadOnlyList<TreasureList> lists, ItemMaker maker, GameRandom random)
    {
        _lists = lists;
        _maker = maker;
        _random = random;
    }

    // Random2 / SelectTreasureItemFromTreasureItemLists (cpp:699-711): one roll picks the first,
    // second or third list; then one of that list's ranges, each equally likely, and a value in it.
    public int FromLists(int[] listNumbers, short chanceFirst, short chanceSecond)
    {
        // These write back into the given array, so a single list number ends up serving all three
        // picks.
        if (listNumbers[1] == 0) listNumbers[1] = listNumbers[0];
        if (listNumbers[2] == 0) listNumbers[2] = listNumbers[1];
        if (listNumbers[0] == 0) return 0;
        int roll = _random.Next(Percent);
        // Example: chances 50 and 30 send rolls 0 to 49 to the first list, 50 to 79 to the second
        // and 80 to 99 to the third.
        var list = _lists[roll < chanceFirst ? listNumbers[0]
            : roll < chanceFirst + chanceSecond ? listNumbers[1] : listNumbers[2]];
        var ranges = new List<int>();
        for (int r = 0; r < Entries; ++r)
            if (list.First[r] > 0) ranges.Add(r);
        if (ranges.Count == 0) return 0;
        int index = ranges[_random.Next(ranges.Count)];
        int first = list.First[index], second = list.Last[index] - first;
        // Example: the range 10 to 14 gives 10 + Next(5), which is 10 to 14. A Last at or below
        // First gives First.
        return second <= 0 ? first : first + _random.Next(second + 1);
    }

    // MakeTreasureForCreature (cpp:1913-1961): up to four loot slots; the kinds fill them first as
    // positive values, the sizes fill the rest as negative ones.
    public void MakeLoot(Creature creature, IReadOnlyList<TreasureEntry>? kinds, IReadOnlyList<TreasureEntry>? sizes)
    {
        // Cleared first, so unused slots read 0.
        Array.Clear(creature.Loot);
        int count = Fill(creature, kinds, 0, +1);
        if (count < LootSlots)
            Fill(creature, sizes, count, -1);
    }

    private int Fill(Creature creature, IReadOnlyList<TreasureEntry>? record, int count, int sign)
    {
        if (record is null) return count;
        // Reads record[0] to record[9], so a record needs at least ten entries.
        for (int e = 0; e < Entries && count < LootSlots; ++e)
        {
            var entry = record[e];
            // Each entry rolls its own chance, and a chance of 0 never fills a slot.
            if (entry.Kind == 0 || _random.Next(Percent) >= entry.Chance) continue;
            int value;
            if (entry.Kind is TreasureEntry.Dice1 or TreasureEntry.Dice2)
                value = _maker.Roll(new Dice(entry.Values[0], entry.Values[1], entry.Values[2]));
            else if (entry.Kind == TreasureEntry.FromLists)
                value = FromLists(entry.Values, entry.ChanceFirst, entry.ChanceSecond);
            else
                continue;
            // Kinds are stored positive and sizes negative; the value is narrowed to short.
            creature.Loot[count++] = (short)(sign * value);
        }
        return count;
    }
}
