/*
 * Describes a character-sheet layout whose builders each append elements to a caller-supplied
 * list, plus pointer queries and Pick. The default RisingPanel composes two builders and filters
 * their output, so any implementation gets it without extra code.
 */
namespace QUAVIRA.Core.Screens;

public interface ISheetLayout
{
    void PartyFields(List<ScreenElement> e, ISheetParty party, int member);

    void BookFields(List<ScreenElement> e, ISheetParty party, int member, SheetPanel panel, SheetBook book);

    void Spells(List<ScreenElement> e, IReadOnlyList<(int School, int Spell, string Name)> known, int pointed);

    void Skills(List<ScreenElement> e, IReadOnlyList<int> skills, IReadOnlyList<int> traits, ScrolledList skillScroll, ScrolledList traitScroll);

    void MapButtons(List<ScreenElement> e, IReadOnlyList<bool> down);

    void JournalFields(List<ScreenElement> e, IReadOnlyList<int> rowValues);

    int SchoolAt(ScreenPointer pointer);

    void Inventory(List<ScreenElement> e, IReadOnlyList<string> packNames, IReadOnlyList<string> wornNames);

    void ItemBox(List<ScreenElement> e, IReadOnlyList<ItemOperation> offered, int[] press);

    void TextPage(List<ScreenElement> e, bool pressed);

    ScreenLayout Division(StackDivision division);

    int PointedCell(ScreenPointer pointer, int offsetX, int offsetY);

    (int X, int Y) HeldOffset(QUAVIRA.Core.Items.IconSize icon);

    SheetPick Pick(ScreenLayout built, ScreenPointer pointer);

    /// <summary>
    /// Builds party and book fields into one list in that order, then keeps everything except the
    /// command 4 elements, which are the balls BookFields adds. The result is a read-only wrapper
    /// over a fresh list.
    /// </summary>
    IReadOnlyList<ScreenElement> RisingPanel(ISheetParty party, int member, SheetPanel panel, SheetBook page)
    {
        List<ScreenElement> all = new();
        PartyFields(all, party, member);
        BookFields(all, party, member, panel, page);

        List<ScreenElement> rising = new();
        rising.AddRange(all.Where(f => !f.Command.Equals(4)));
        return rising.AsReadOnly();
    }
}
