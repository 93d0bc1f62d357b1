/*
 * Carries a trade with an npc out to the host: the sale price, the npc's reaction, gold, adding
 * and removing items, stock and register notices, and the trade and cannot-pay lines.
 */
namespace QUAVIRA.Core.Items;

/// <summary>
/// The world the trade with an npc reaches through.
/// </summary>
public interface INpcTradeSeams
{
    int SalePrice(int member, int kind, int slot);
    QUAVIRA.Core.Characters.ITraitQueries Traits { get; }
    void NpcReacts(int npc, int by, int act, int argument);
    void Gold(int member, int amount);
    void GiveItem(int member, int kind);
    void RemoveItem(int member, int slot);
    void TellStock(int npc, int entry, int kind, int price);
    void TellRegisters(int npcNumber, int member);
    void CannotPay(int member);
    void Line(TradeLine line, int member, int kind, int price);
}
