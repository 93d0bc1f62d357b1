using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

/// <summary>
/// The world's half of the item drag session: the pointer, the slot
/// painter, the give line, and the sheet change notices.
/// </summary>
public interface IItemDragSeams
{
    /// <summary>
    /// The pointer takes the item of <paramref name="kind"/> held from
    /// <paramref name="slot"/>.
    /// </summary>
    void HoldPointer(int slot, int kind);

    /// <summary>
    /// The pointer goes free without landing.
    /// </summary>
    void ReleasePointer();

    /// <summary>
    /// The normal pointer is restored.
    /// </summary>
    void RestorePointer();

    /// <summary>
    /// A refused drop.
    /// </summary>
    void Refuse();

    /// <summary>
    /// A worn slot changed: redress if needed, then repaint it.
    /// </summary>
    void RedrawWorn(PartyMember member, int slot);

    /// <summary>
    /// A pack slot changed.
    /// </summary>
    void TogglePack(int slot);

    /// <summary>
    /// The drop's give line toward <paramref name="receiver"/>.
    /// </summary>
    void GiveLine(GiveResult result, int receiver);

    /// <summary>
    /// A sheet change.
    /// </summary>
    void SheetChanged();

    /// <summary>
    /// Notes whether the equipment changed; does nothing by default.
    /// </summary>
    public void NewEquipment(bool changed)
    {
    }

    /// <summary>
    /// Notes the robes; does nothing by default.
    /// </summary>
    public void NoteRobes()
    {
    }
}
