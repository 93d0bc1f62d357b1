/*
 * Declares the sheet calls a town screen makes: renaming with a completion callback, asking with
 * an int answer, and reporting a dropped item.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Screens;

public interface ITownSheetSeams
{
    void EditName(PartyMember member, string title, Action done);

    void Ask(string text, bool question, Action<int> answered);

    void Dropped(InventoryItem item);
}
