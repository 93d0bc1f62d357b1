namespace QUAVIRA.Core.Composition;

/// <summary>
/// The trade fields of an NPC record: the gold, the stock count, the sale and purchase percentages, and a reserved field.
/// </summary>
public readonly record struct StartingNpcRecord(int Gold, short StockRecord, short SellPercent, short BuyPercent,
   short ReservedRecord);
