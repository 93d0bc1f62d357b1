using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Screens;

/// <summary>The open skill book: a party member's skills and traits, scrolled a page at a
/// time. The caller opens or closes it.</summary>
public sealed class SkillBook : ISheetBook
{
    private const int Traits = 66;
    private const int Skills = 33;

    private readonly SkillPageScroll _scroll;
    private int _member;
    private ISheetParty _party;
    private SheetPanel _panel;
    private ISheetLayout _layout;

    public SkillBook(int member, ISheetParty party, SheetPanel panel, ISheetLayout layout, bool originalLimits = false)
    {
        _member = member;
        _party = party;
        _panel = panel;
        _layout = layout;
        // The limit choice is passed on to the scroll and is not used here.
        _scroll = new SkillPageScroll(originalLimits);
        Layout = ScreenLayout.Empty;
    }

    public SheetBook Book => SheetBook.Skills;
    public int Member => _member;

    /// <summary>The last built screen, the layout Click tests against; render draws it.</summary>
    public ScreenLayout Layout { get; private set; }

    /// <summary>What the last Turn picked.</summary>
    public SheetPick LastPick { get; private set; }

    /// <summary>Which book row the pointer is over, in the last Turn, as (group, argument);
    /// null when it is over none.</summary>
    public (int Group, int Argument)? Pointed { get; private set; }

    /// <summary>The member's skills with points, ascending.</summary>
    public IReadOnlyList<int> SkillList()
    {
        var record = _party.Record(_member);
        var list = new List<int>();
        // Skills 1 to 32 only; skill 0 is never listed whatever its points.
        list.AddRange(Enumerable.Range(1, Skills - 1).Where(s => record.SkillPoints[s] > 0));
        return [.. list];
    }

    /// <summary>The member's traits (trait i in bit i&31 of word i>>5), ascending.</summary>
    public IReadOnlyList<int> TraitList()
    {
        var record = _party.Record(_member);
        var list = new List<int>();
        // Traits 0 to 65 span words 0 to 2: trait 40 is bit 8 of word 1.
        list.AddRange(Enumerable.Range(0, Traits).Where(t => (record.TraitWords[t >> 5] & (1u << (t & 31))) != 0));
        return [.. list];
    }

    public SheetTurn Turn(ScreenPointer pointer, int elapsedMs)
    {
        _panel.CountDown(elapsedMs);
        // The scroll timers run down even while a wait holds the screen.
        _scroll.CountDown(elapsedMs);
        var skills = SkillList();
        var traits = TraitList();
        // Both lists are rebuilt each turn, so changed points or traits show without reopening.
        Build(pointer, skills, traits);

        // A pending wait holds the whole screen: clicks and scrolls do nothing until it
        // clears.
        if (_panel.WaitingDeed(_member, elapsedMs) is { } wait) return wait;

        // The counts let the scroll keep its page within the lists.
        if (_scroll.Take(LastPick, pointer, skills.Count, traits.Count, _panel.Sounds))
            Build(pointer, skills, traits);        // the pick is re-read after a scroll
        // Taken after the possible rebuild, so it names the row on the scrolled page.
        Pointed = LastPick.Command == SheetCommand.BookElement
            ? (LastPick.Group, LastPick.Argument) : null;

        // Scroll picks were already handled by the scroll and are kept from the panel.
        if (LastPick.Field != 0 && LastPick.Command != SheetCommand.ListScroll)
        {
            if (_panel.Command(Book, _member, LastPick, pointer) is { } shared) return shared;
            return SheetTurn.Stay;
        }
        return SheetTurn.Stay;
    }

    private void Build(ScreenPointer pointer, IReadOnlyList<int> skills, IReadOnlyList<int> traits)
    {
        var elements = new List<ScreenElement>();
        _layout.PartyFields(elements, _party, _member);
        _layout.Skills(elements, skills, traits, _scroll.Skills, _scroll.Traits);
        _layout.BookFields(elements, _party, _member, _panel, Book);
        Layout = new ScreenLayout(elements);
        LastPick = _layout.Pick(Layout, pointer);
    }
}
