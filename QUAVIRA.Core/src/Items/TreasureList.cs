namespace QUAVIRA.Core.Items;

// omisc.h:1112-1117 `TreasureTableList`: ten value ranges per list, each from First to Last; a First
// of 0 is no range.
public sealed record TreasureList(short[] First, short[] Last)
{
    /// <summary>
    /// First and Last each hold one value per range, indexes 0 to 9.
    /// </summary>
    public const int Ranges = 10;                 // DEATH_TREASURE_ITEMS
}

// omisc.h:992-1000 `TreasureTableItem`.
public sealed class TreasureEntry
{
    public const short Dice1 = 1, Dice2 = 2, FromLists = 3;   // ITEM_TREASURE_DICE_*, ITEM_TREASURE_RANDOM2

    public short Kind;
    public int[] Values { get; } = new int[3];   // dice count/sides/bonus, else the three list numbers
    public short Chance;                         // percent the kind appears at all
    /// <summary>
    /// Percentages. A roll below ChanceFirst picks the first list, below their sum the second, and
    /// otherwise the third.
    /// </summary>
    public short ChanceFirst, ChanceSecond;
}
