using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Screens;

/// <summary>The open spell book: a party member's known spells in one school, picked from
/// the page. The caller opens or closes it and applies its result; a picked castable spell
/// becomes the member's current spell and closes the book.</summary>
public sealed class SpellBook : ISheetBook
{
    /// <summary>The targeting value of a spell that cannot be cast: picking it only plays
    /// the refusal sound.</summary>
    public const int NotCastable = 8;

    private readonly ISheetParty _party;
    private readonly SheetPanel _panel;
    private readonly ISheetLayout _layout;

    /// <summary>Maps a known spell's school, element and bit to its index word.</summary>
    private readonly SpellIndex _index;

    /// <summary>Per spell: how it is targeted, which says whether it can be cast.</summary>
    private readonly IReadOnlyList<SpellFacts> _spells;
    private readonly PartyMember _record;
    private readonly Action<int> _keepSchool;
    private readonly Func<int, string> _spellName;

    /// <summary>The page element the pointer was last over, -1 for none.</summary>
    public int Pointed { get; private set; } = -1;

    /// <summary>The last built screen — the layout Click tests against; render draws it.</summary>
    public ScreenLayout Layout { get; private set; } = ScreenLayout.Empty;

    public SpellBook(int member, int school,
        ISheetParty party, SheetPanel panel, ISheetLayout layout,
        SpellIndex index, IReadOnlyList<SpellFacts> spells,
        Func<int, string> spellName, Action<int> keepSchool)
    {
        Member = member;
        School = school;
        _party = party;
        _panel = panel;
        _layout = layout;
        _index = index;
        _spells = spells;
        _keepSchool = keepSchool;
        _spellName = spellName;
        // The record is fetched once, when the book opens, and is reused for every turn.
        _record = party.Record(member);
    }

    public SheetBook Book => SheetBook.Spells;
    public int Member { get; }
    public int School { get; private set; }
    public SheetPick LastPick { get; private set; }

    /// <summary>The member's known spells in the shown school, page top-first: each is the
    /// element E (of 7) whose known-spell word holds it and the index word of its name.
    /// School -1 has none.</summary>
    public IReadOnlyList<(int Element, int Index)> Known()
    {
        var rows = new List<(int, int)>();
        // School -1 is the page left by a right-click, so the list is empty and no spell can be
        // picked.
        if (School < 0) return rows;
        for (int e = 0; e < 7; e++)
        {
            // Word 0 is skipped: school s uses words 7s+1 to 7s+7, so school 2, element 3 reads
            // word 18.
            uint bits = _record.SpellsKnown[7 * School + e + 1];
            for (int bit = 0; bit < 32; bit++)
                if ((bits & (1u << bit)) != 0)
                    rows.Add((e, (int)_index.Words[(School * 7 + e) * 32 + bit]));
        }
        return rows;
    }

    public SheetTurn Turn(ScreenPointer pointer, int elapsedMs)
    {
        _panel.CountDown(elapsedMs);
        Build(pointer);

        // A pending wait holds the whole screen: clicks and book switches do nothing
        // until it clears.
        if (_panel.WaitingDeed(Member, elapsedMs) is { } wait) return wait;

        // School switcher: a click on a school the member has mana in opens it.
        int school = _layout.SchoolAt(pointer);
        if (school >= 0)
        {
            // A school without mana still returns Stay, so a click over it never reaches the spell
            // or panel handling below.
            if (_record.MaxMana[school] > 0 && pointer.Clicked)
            {
                _panel.Sounds?.Play(42);
                School = school;
            }
            return SheetTurn.Stay;
        }

        if (LastPick.Field != 0)
        {
            // BookElement carries its page index; any other field points at no spell.
            int element = LastPick.Command == SheetCommand.BookElement ? LastPick.Argument : -1;

            // Hovering a different spell rebuilds the screen and waits for the next turn.
            if (element >= 0 && Pointed != element)
            {
                Pointed = element;
                // Rebuilt so the new highlight shows this turn; the click itself is handled on a
                // later turn.
                Build(pointer);
                return SheetTurn.Stay;
            }
            // Set even to -1 for non-spell fields, so the old highlight goes once the pointer
            // leaves the spells.
            Pointed = element;

            // Shared panel commands are tried before spell clicks and end the turn when they
            // return a result.
            if (_panel.Command(Book, Member, LastPick, pointer) is { } shared)
            {
                // A member change keeps this school open, so coming back to the book
                // finds it where it was left.
                if (shared.Member >= 0) _keepSchool(School);
                return shared;
            }

            // A spell that cannot be cast only plays the refusal sound.
            if (element >= 0 && pointer.Clicked && _spells[element].Targeting == NotCastable)
                _panel.Sounds?.Play(22);

            // A click on a castable spell makes it the member's current spell and closes
            // the book.
            if (element >= 0 && pointer.Clicked && _spells[element].Targeting != NotCastable)
            {
                _panel.Sounds?.Play(44);
                // The pick's argument indexes both the targeting list and the stored current
                // spell.
                _party.Creature(Member).CurrentSpell = element;
                return SheetTurn.Closed;
            }
        }
        else
        {
            Pointed = -1;
        }

        // A right-click off the member fields leaves the school page.
        if (pointer.RightClicked && LastPick.Command != SheetCommand.Member && School >= 0)
        {
            // School -1 makes Known empty; the rebuild shows the emptied page at once.
            School = -1;
            Build(pointer);
        }
        return SheetTurn.Stay;
    }

    private void Build(ScreenPointer pointer)
    {
        var elements = new List<ScreenElement>();
        _layout.PartyFields(elements, _party, Member);
        // Pointed is laid out before Pick runs, so the highlight and LastPick come from the same
        // layout.
        _layout.Spells(elements, [.. Known().Select(k => (k.Element, k.Index, _spellName(k.Index)))], Pointed);
        _layout.BookFields(elements, _party, Member, _panel, Book);
        Layout = new ScreenLayout(elements);
        LastPick = _layout.Pick(Layout, pointer);
    }
}
