/*
 * Hooks an item use reaches for teaching, redrawing a worn slot, curse lines and curse deaths,
 * telling the sheet, copying an ability score onto the creature, and reading traits.
 */
namespace QUAVIRA.Core.Items;

/// <summary>
/// The world the item use reaches through.
/// </summary>
public interface IItemUseSeams
{
    void Taught(int kind, Teaching how);
    void RedrawWornSlot(QUAVIRA.Core.Characters.PartyMember member, int slot);
    void CurseLine(int member, CurseLine line, int value);
    void CurseKills(int member);
    void TellSheet(int member);
    void CopyAbilityToCreature(int member, int ability, short score);
    QUAVIRA.Core.Characters.ITraitQueries Traits { get; }
}
