using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The creation screen for learning a first spell.
/// </summary>
/// <remarks>
/// Clicking a school opens its book; picking a spell learns it and raises the school's maximum mana
/// to at least the spell's own, starting from <see cref="FirstMana"/> when the school had none, then
/// fills it.
/// </remarks>
public sealed class SpellChoice
{
    private PartyMember _member;
    private int[] _schools;
    private SpellIndex _index;
    private IReadOnlyList<SpellPlace> _spells;
    private Func<int, string> _spellName;
    private ICreationLayout _layout;
    private SoundCues? _sounds;

    private const int FirstMana = 20;
    /// <summary>
    /// The index of the ability added to the mana bar.
    /// </summary>
    private const int Spirituality = 2;
    /// <summary>
    /// The page's bounds, which the right-click test treats as inclusive on all four sides.
    /// </summary>
    private const int PageLeft = 100;
    private const int PageTop = 136;
    private const int PageRight = 540;
    private const int PageBottom = 374;
    private const int NoPage = -1;
    private const int NoWord = -1;
    private const int SpellsPerSchool = 7;
    private const int SlotsPerPage = 32;

    /// <param name="schools">The spell counts per school.</param>
    public SpellChoice(PartyMember member, int[] schools, SpellIndex index, IReadOnlyList<SpellPlace> spells, Func<int, string> spellName, ICreationLayout layout, SoundCues? sounds = null)
    {
        _member = member;
        _schools = schools;
        _index = index;
        _spells = spells;
        _spellName = spellName;
        _layout = layout;
        _sounds = sounds;
        Ball = new CreationBall(_sounds);
        Open = NoPage;
        PointedSchool = NoPage;
        Selected = NoWord;
        Result = -1;
        Layout = ScreenLayout.Empty;
    }

    /// <summary>The exit ball's pause.</summary>
    public CreationBall Ball { get; }

    /// <summary>The open school, -1 when no book is open.</summary>
    public int Open { get; private set; }

    /// <summary>The spell counts per school.</summary>
    public IReadOnlyList<int> Schools => _schools;

    /// <summary>Whether a spell has been learned.</summary>
    public bool Picked { get; private set; }

    /// <summary>The school under the mouse, -1 for none.</summary>
    public int PointedSchool { get; private set; }

    /// <summary>The spell learned, -1 for none.</summary>
    public int Selected { get; private set; }

    /// <summary>1 when continued, 0 or -1 when backed out.</summary>
    public int Result { get; private set; }

    /// <summary>Whether the screen has ended.</summary>
    public bool Closed { get; private set; }

    /// <summary>This frame's layout.</summary>
    public ScreenLayout Layout { get; private set; }

    /// <summary>Called each frame once the layout under the mouse has been read.</summary>
    public Action? InputRead { get; set; }

    /// <summary>The open page's spells not yet known, plus the one just learned.</summary>
    public IReadOnlyList<(int row, int slot, string name, bool known)> Page()
    {
        var words = new List<(int, int, string, bool)>();
        if (Open < 0) return words;

        // At most seven positions per school are read, whatever the school's count says.
        for (int position = 0; position < _schools[Open] && position < SpellsPerSchool; position++)
        {
            // SpellsKnown counts from 1: school 2, position 3 reads entry 7·2 + 3 + 1 = 18.
            uint shown = _member.SpellsKnown[SpellsPerSchool * Open + position + 1];
            for (int bit = 0; bit < SlotsPerPage; bit++)
            {
                // Each position has 32 slots, so school 2, position 3 starts at (14 + 3) · 32 =
                // 544.
                short spell = _index.Words[(Open * SpellsPerSchool + position) * SlotsPerPage + bit];
                bool known = (shown & (1 << bit)) != 0;
                // Empty slots are skipped before the known bit matters.
                if (spell == NoWord) continue;

                // The fourth item is true for spells not yet learned. The spell just learned is
                // kept in the list with it false.
                if (spell == Selected || !known) words.Add((spell, position, _spellName(spell), !known));
            }
        }

        return words;
    }

    /// <summary>One frame, the mouse's reading of it.</summary>
    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        Layout = _layout.Spells(Page(), Picked);
        var under = Layout.Field(Layout.FieldAt(pointer.X, pointer.Y));
        // The school under the mouse is read before input so that hover shows even during the
        // sink.
        int school = PointedSchool = _layout.SchoolAt(pointer);
        InputRead?.Invoke();

        if (Ball.Pressed != CreationCommand.None)
        {
            var command = Ball.Run(elapsedMs);
            if (command == CreationCommand.Back)
            {
                Result = Picked ? 0 : -1;
                Closed = true;
            }
            else if (command == CreationCommand.Continue)
            {
                Result = 1;
                Closed = true;
            }

            return;
        }

        // A school under the mouse takes the click instead of any field. Opening needs no pick yet
        // and a school with spells.
        if (school != NoPage)
        {
            if (!Picked && _schools[school] > 0 && pointer.Clicked)
            {
                _sounds?.Play(42);
                Open = school;
            }
        }
        else if (under != null && pointer.Clicked)
        {
            switch ((CreationCommand)under.Command)
            {
                case CreationCommand.Continue:
                case CreationCommand.Back:
                    Ball.Press((CreationCommand)under.Command);
                    break;
                case CreationCommand.Spell:
                    if (!Picked) Learn(under.Argument);
                    break;
                case CreationCommand.Book:
                    // Closing the book is only possible before a spell is learned.
                    if (!Picked)
                    {
                        _sounds?.Play(23);
                        Open = NoPage;
                    }

                    break;
            }
        }

        // A right-click on the page closes the book.
        if (pointer.RightClicked && !Picked)
        {
            int x = pointer.X;
            if (x >= PageLeft && x <= PageRight)
            {
                int y = pointer.Y;
                if (y >= PageTop && y <= PageBottom) Open = NoPage;
            }
        }
    }

    private void Learn(int row)
    {
        _sounds?.Play(44);
        Selected = row;

        var spell = _spells[row];
        // The spell is learned before the mana is set.
        ItemUse.LearnSpell(_member, _spells, spell.Id);

        sbyte school = spell.School;
        short bar = _member.MaxMana[school];
        // A school with no mana starts at 20; otherwise the bar grows by the Spirituality score.
        // For example, a bar of 30 with Spirituality 12 gives 42, and a spell costing 50 lifts it
        // to 50.
        int mana = bar == 0 ? FirstMana : bar + _member.Abilities[Spirituality];
        _member.MaxMana[school] = (short)(mana > spell.Mana ? mana : spell.Mana);
        // The school's mana is filled to its new maximum.
        _member.Mana[school] = _member.MaxMana[school];
        Picked = true;
    }
}
