/*
 * Sends the inventory's effects out to the host: telling the client about slots, dropping items
 * into the world, copying armor values onto the creature, and resetting, detaching or redressing a
 * member's objects.
 */
namespace QUAVIRA.Core.Items;

/// <summary>
/// The world the inventory reaches through.
/// </summary>
public interface IInventorySeams
{
    void TellItem(int member, int slot);
    void DropInWorld(int kind, int member, bool lifted, QUAVIRA.Core.Fight.InventoryItem item);
    bool LocalPlayerInWorld();
    bool KeepsSheet(int member);
    void CopyArmorToCreature(int member, short armorClass, short shieldRating);
    void ResetWeaponObject(int member, int kind);
    void DetachItemObject(int member, int place);
    void Redress(int member);
}
