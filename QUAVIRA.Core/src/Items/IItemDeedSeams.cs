/*
 * Gives the item deeds their host calls: sending gifts, clearing a taken item's slot, extension
 * and object, regrowing items on creatures, offering items to an npc, and writing the give,
 * receipt and stolen lines.
 */
namespace QUAVIRA.Core.Items;

/// <summary>
/// The world the item deeds reach through.
/// </summary>
public interface IItemDeedSeams
{
    int RampTime(int mon);
    int LocalPlayer { get; }
    void SendGift(int member, int kind, Receipt how, QUAVIRA.Core.Fight.InventoryItem instance);
    float PhaseMultiplier { get; }
    void NoteTaken();
    void FreeOccupied(int slot);
    void RemoveItemExtension(int slot);
    void RemoveObject(int slot);
    bool Regrow(int mon, int kind);
    QUAVIRA.Core.Creatures.IAnimationSets Animations { get; }
    bool OfferToNpc(int npc, int giver, int slot);
    void GiveLine(int giver, int receiver, int kind, GiveLine line);
    void ReceiptLine(int member, Receipt receipt, int kind, int slot, int gold);
    void ShowStolen(int member, int slot, int what);
    void WearAgain(int member, int kind, int slot);
}
