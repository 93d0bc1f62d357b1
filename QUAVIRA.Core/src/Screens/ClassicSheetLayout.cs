/*
 * Builds the clickable elements of the classic character sheet and maps pointer positions back to
 * them. Each builder method appends ScreenElement records, holding a command number, an argument,
 * a rectangle, a kind, a label and a selected or pressed flag, to a list the caller owns. The
 * caller gathers these into a ScreenLayout, and Pick turns a pointer hit in that layout into a
 * SheetPick. PointedCell, HeldOffset and SchoolAt answer pointer questions from pixel arithmetic.
 * SchoolAt also reads the optional spell mask picture; the other members use only fixed pixel
 * coordinates.
 */
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The classic character sheet's layout.
/// </summary>
public sealed class ClassicSheetLayout : ISheetLayout
{
    /// <summary>
    /// The spell-school mask picture, whose shades name the school under the pointer; null when absent.
    /// </summary>
    private IndexedPicture? spellMask;

    /// <summary>
    /// The font the spell names are measured with.
    /// </summary>
    private FontMetrics panelFont;

    private const int TabLeft = 108;
    private const int TabStep = 34;
    private const int TabTop = 88;
    private const int ExitLeft = 392;
    private const int ExitTop = 8;
    private const int ExitWidth = 136;
    private const int ExitHeight = 111;
    private const int CellLeft = 116;
    private const int CellTop = 169;
    private const int Cell = 27;
    private const int PointedLeft = 102;
    private const int PointedTop = 155;
    private const int SkillLeft = 115;
    private const int SkillColumn = 139;
    private const int TraitLeft = 400;
    private const int ListTop = 182;
    private const int ListStep = 17;
    private const int ListWidth = 123;
    private const int ListHeight = 14;

    public ClassicSheetLayout(IndexedPicture? spellMask, FontMetrics panelFont)
    {
        this.spellMask = spellMask;
        this.panelFont = panelFont;
    }

    /// <summary>The Inv/Spl/Stats/Skl/Jrn/Map tabs: 29x29 each at (108,88), 34 apart.</summary>
    public static ScreenSize TabSize { get; } = new(29, 29);

    public static int WornSlots => Worn.Count;

    /// <summary>
    /// Counts cells from (102,155), eight to a row. With no offsets, pointer (170,200) gives row
    /// (200-155)/27 = 1 and column (170-102)/27 = 2, so it returns 8*1+2 = 10.
    /// </summary>
    public int PointedCell(ScreenPointer pointer, int offsetX, int offsetY)
        => 8 * ((pointer.Y - offsetY - PointedTop) / Cell) + (pointer.X - offsetX - PointedLeft) / Cell;

    /// <summary>
    /// Gives half the icon's extent in pixels. For a 2x3 icon this is (27*2/2, 27*3/2) = (27, 40).
    /// </summary>
    public (int X, int Y) HeldOffset(IconSize icon)
        => (Cell * icon.Width / 2, Cell * icon.Height / 2);

    /// <summary>
    /// The first three balls are 41x40; the other two are 29x29.
    /// </summary>
    private static ReadOnlySpan<int> BallX => new[] { 7, 52, 7, 35, 67 };

    private static ReadOnlySpan<int> BallY => new[] { 208, 208, 208, 286, 286 };

    /// <summary>
    /// Balls 0 to 2 are 41x40 and balls 3 and 4 take the 29x29 tab size. An index outside 0 to 4
    /// throws.
    /// </summary>
    private static ScreenArea Ball(int ball)
        => ScreenArea.OfPicture(BallX[ball], BallY[ball], ball <= 2 ? new(41, 40) : TabSize);

    /// <summary>
    /// The name bar and portrait of every party member in play; the displayed member's portrait is selected.
    /// </summary>
    public void PartyFields(List<ScreenElement> e, ISheetParty party, int member)
    {
        // Uses two passes so that every name bar lands in the list ahead of every portrait.
        // Members not in play get neither field, but their slot numbers are still used as
        // arguments.
        for (int slot = 0; slot < party.Count; slot++)
        {
            if (party.InPlay(party.Member(slot)))
            {
                e.Add(new(1, slot, ClassicInterface.NameBar(slot), ScreenElementKind.NameBar, "", false));
            }
        }

        for (int slot = 0; slot < party.Count; slot++)
        {
            if (party.InPlay(party.Member(slot)))
            {
                e.Add(new(2, slot, ClassicInterface.Portrait(slot), ScreenElementKind.Portrait, "", party.Member(slot) == member));
            }
        }
    }

    /// <summary>
    /// The six book tabs, the balls, the portrait exit and the two step arrows.
    /// </summary>
    public void BookFields(List<ScreenElement> e, ISheetParty party, int member, SheetPanel panel, SheetBook book)
    {
        // A tab shows as selected while its press counter is positive or when it matches the open
        // book. TabOf returns -1 for other books, so no tab is selected on that count.
        for (int tab = 0; tab < 6; tab++)
        {
            e.Add(new(3, tab, ScreenArea.OfPicture(TabLeft + TabStep * tab, TabTop, TabSize),
                ScreenElementKind.Button, "", panel.TabPress[tab] > 0 || TabOf(book) == tab));
        }

        // The level ball replaces the rename and delete balls, so those two appear only when the
        // member cannot rise. The close ball is added in every case.
        if (SheetPanel.CanRise(party.Record(member)))
        {
            e.Add(new(4, 2, Ball(2), ScreenElementKind.Button, "level", false));
        }
        else if (party.DeleteOffered)
        {
            e.Add(new(4, 0, Ball(0), ScreenElementKind.Button, "rename", false));
            e.Add(new(4, 1, Ball(1), ScreenElementKind.Button, "delete", false));
        }

        if (party.InTown)
        {
            e.Add(new(4, 3, Ball(3), ScreenElementKind.Button, "pool", false));
        }

        e.Add(new(4, 4, Ball(4), ScreenElementKind.Button, "close", false));

        // The portrait closes the sheet; the arrows step to the other members.
        e.Add(new(5, 1, new(ExitLeft, ExitTop, ExitLeft + ExitWidth, ExitTop + ExitHeight), ScreenElementKind.Portrait, "the member (closes)", false));

        // Step 0 is the "<" arrow and step 1 is ">". Each is pressed while its StepPress counter
        // is positive.
        for (int step = 0; step < 2; step++)
        {
            e.Add(new(6, step, ClassicInterface.Step(step), ScreenElementKind.Button,
                step == 0 ? "<" : ">", panel.StepPress[step] > 0));
        }
    }

    private static int TabOf(SheetBook book) => book switch
    {
        SheetBook.Inventory => 0,
        SheetBook.Spells => 1,
        SheetBook.Statistics => 2,
        SheetBook.Skills => 3,
        SheetBook.Journal => 4,
        SheetBook.Map => 5,
        _ => -1,
    };

    public void Inventory(List<ScreenElement> e, IReadOnlyList<string> packNames, IReadOnlyList<string> wornNames)
    {
        // The pack holds 56 cells in 8 columns and 7 rows. Cell 10, for example, spans x 170 to
        // 197 and y 196 to 223. packNames must hold at least 56 names.
        for (int cell = 0; cell < 56; cell++)
        {
            int left = CellLeft + Cell * (cell % 8);
            int top = CellTop + Cell * (cell / 8);
            e.Add(new(7, cell, new(left, top, left + Cell, top + Cell), ScreenElementKind.Button, packNames[cell], false));
        }

        // wornNames is read by the same index as Worn, so it needs at least one name per worn box.
        for (int index = 0; index < Worn.Count; index++)
        {
            var (left, top, width, height) = Worn[index];
            e.Add(new(8, index, new(left, top, left + width, top + height), ScreenElementKind.Button, wornNames[index], false));
        }
    }

    public void Spells(List<ScreenElement> e, IReadOnlyList<(int School, int Spell, string Name)> known, int pointed)
    {
        // Keeps one line counter per school, so school numbers must lie in 0 to 6 or the array
        // access throws.
        int[] column = new int[7];
        foreach (var (school, spell, name) in known)
        {
            // Schools 0 to 2 are centred at x 386 and the rest at x 480.
            int centre = school <= 2 ? 386 : 480;
            // The post-increment stacks each school's spells 10 pixels apart, in the order given.
            // Each school's block starts 44 pixels lower per block. The third spell of school 4
            // therefore lands at 189 + 20 + 44*1 = 253, and the first spell of school 0 at 189 + 0
            // + 44 = 233.
            int top = 189 + 10 * column[school]++ + 44 * (school <= 2 ? school + 1 : school - 3);
            int width = panelFont.StrWidth(name);
            // Centres the name on the column, then widens the box by one pixel on each side.
            int left = centre - width / 2 - 1;
            e.Add(new(9, spell, new(left, top, left + width + 2, top + 10), ScreenElementKind.Text, name, spell == pointed));
        }
    }

    public void Skills(List<ScreenElement> e, IReadOnlyList<int> skills, IReadOnlyList<int> traits, ScrolledList skillScroll, ScrolledList traitScroll)
    {
        // Skills fill two columns 139 pixels apart. Each element's argument is the skill number
        // itself, not its list position.
        foreach ((int i, int column, int row) in skillScroll.Shown(skills.Count))
        {
            int left = SkillLeft + SkillColumn * column;
            int top = ListTop + ListStep * row;
            e.Add(new(9, skills[i], new(left, top, left + ListWidth, top + ListHeight), ScreenElementKind.Text, $"skill {skills[i]}", false));
        }

        foreach ((int i, _, int row) in traitScroll.Shown(traits.Count))
        {
            int top = ListTop + ListStep * row;
            // Traits use only the row and a fixed x of 400. Group 1 lets Pick tell a trait apart
            // from a skill that shares command 9 and the same argument.
            e.Add(new(9, traits[i], new(TraitLeft, top, TraitLeft + ListWidth, top + ListHeight), ScreenElementKind.Text, $"trait {traits[i]}", false) { Group = 1 });
        }

        // Arrows are added only when a list scrolls. The skill arrows take arguments 0 and 1, and
        // the trait arrows take 2 and 3.
        if (skillScroll.Scrolls(skills.Count))
        {
            ScrollArrows(e, 12, 0, false, skillScroll);
        }

        if (traitScroll.Scrolls(traits.Count))
        {
            ScrollArrows(e, 12, 2, true, traitScroll);
        }
    }

    /// <summary>The up and down arrows of a scrolled list, over the skills or the traits.</summary>
    public static void ScrollArrows(List<ScreenElement> e, int command, int first, bool traits, ScrolledList scroll)
    {
        int left = traits ? 395 : 180;
        // Both arrows are 133x12; the up arrow sits at y 170 and the down arrow at y 336.
        e.Add(new(command, first, ScreenArea.OfPicture(left, 170, ArrowSize), ScreenElementKind.Button, "scroll up", scroll.Pressed(0)));
        e.Add(new(command, first + 1, ScreenArea.OfPicture(left, 336, ArrowSize), ScreenElementKind.Button, "scroll down", scroll.Pressed(1)));
    }

    private static ReadOnlySpan<int> MapButtonTops => new[] { 173, 199, 244, 269, 294, 335 };

    /// <summary>
    /// The map book's six buttons, one above another at x 367, each 22 pixels tall.
    /// </summary>
    public void MapButtons(List<ScreenElement> e, IReadOnlyList<bool> down)
    {
        for (int i = 0; i < MapButtonTops.Length; i++)
        {
            // down must hold at least six flags, one per button.
            e.Add(new(9, i, new(367, MapButtonTops[i], 389, MapButtonTops[i] + 22),
                ScreenElementKind.Button, $"map button {i}", down[i]));
        }
    }

    /// <summary>
    /// The journal book's four buttons and its rows, 16 pixels apart.
    /// </summary>
    public void JournalFields(List<ScreenElement> e, IReadOnlyList<int> rowValues)
    {
        ScreenArea[] rects =
        {
            new(367, 172, 389, 194),
            new(367, 198, 389, 220),
            new(394, 173, 527, 185),
            new(394, 344, 527, 356),
        };

        for (int i = 0; i < rects.Length; i++)
        {
            e.Add(new(9, i, rects[i], ScreenElementKind.Button, $"journal button {i}", false));
        }

        for (int row = 0; row < rowValues.Count; row++)
        {
            // Each row is 15 pixels tall with a 1-pixel gap. Its argument is the row's value, and
            // Group 1 separates rows from buttons 0 to 3.
            e.Add(new(9, rowValues[row], new(396, 193 + 16 * row, 525, 208 + 16 * row), ScreenElementKind.Text, $"journal row {row}", false) { Group = 1 });
        }
    }

    /// <summary>The school each mask shade names; shade 0 names none.</summary>
    private static ReadOnlySpan<sbyte> MaskSchools => new sbyte[] { -1, 4, 5, 0, 2, 3, 1 };

    public int SchoolAt(ScreenPointer pointer)
    {
        // Mask origin is (100,136). Points outside the mask, or any point when there is no mask,
        // give -1.
        IndexedPicture? mask = spellMask;
        if (mask is null)
        {
            return -1;
        }

        int x = pointer.X - 100;
        int y = pointer.Y - 136;
        if (x < 0 || x >= mask.Width || y < 0 || y >= mask.Height)
        {
            return -1;
        }

        // The byte is read as signed, so values above 127 turn negative and, like shade 0 and
        // shades above 6, yield -1.
        sbyte glyph = (sbyte)mask.Pixels[y * mask.Width + x];
        return glyph is >= 0 and <= 6 ? MaskSchools[glyph] : -1;
    }

    /// <summary>
    /// The offered item operations, four to a row leftward from (390,319), 37 pixels apart.
    /// </summary>
    public void ItemBox(List<ScreenElement> e, IReadOnlyList<ItemOperation> offered, int[] press)
    {
        // Fills four slots per row from right to left, then moves up a row. Slot 5 lands at
        // (390-37, 319-37) = (353, 282). press is indexed by the operation's numeric value, not by
        // the slot.
        for (int slot = 0; slot < offered.Count; slot++)
        {
            var operation = offered[slot];
            e.Add(new(9, (int)operation, ScreenArea.OfPicture(390 - 37 * (slot % 4), 319 - 37 * (slot / 4), new(TabStep, TabStep)),
                ScreenElementKind.Button, operation.ToString(), press[(int)operation] > 0));
        }
    }

    public void TextPage(List<ScreenElement> e, bool pressed)
    {
        e.Add(new(11, 0, ScreenArea.OfPicture(502, 328, new(ListStep, 22)), ScreenElementKind.Button, "TurnPage", pressed));
    }

    public ScreenLayout Division(StackDivision division)
    {
        List<ScreenElement> fields = new();
        // Takes the list's current count as the argument, so the five boxes get arguments 0 to 4
        // in call order. Reordering the calls changes what Pick reports.
        static void Box(List<ScreenElement> e, int x, int y, int width, int height, bool down = false)
            => e.Add(new(10, e.Count, ScreenArea.OfPicture(x, y, new(width, height)), ScreenElementKind.Button, "", down));
        Box(fields, 217, 332, ListStep, ListStep, division.Press[0] != 0);
        Box(fields, 328, 332, ListStep, ListStep, division.Press[1] != 0);
        // The thumb slides right by Thumb pixels and is never drawn down. Press entries 0 to 3
        // belong to boxes 0, 1, 3 and 4.
        Box(fields, 237 + division.Thumb, 331, ListStep, 19);
        Box(fields, 353, 319, TabStep, TabStep, division.Press[2] != 0);
        Box(fields, 390, 319, TabStep, TabStep, division.Press[3] != 0);
        return new(fields);
    }

    public SheetPick Pick(ScreenLayout built, ScreenPointer pointer)
    {
        int field = built.FieldAt(pointer.X, pointer.Y);
        // A miss, meaning no element at the pointer, returns a default SheetPick.
        if (built.Field(field) is not { } hit)
        {
            return default;
        }

        // The element's command number is cast to SheetCommand. The argument, field index and
        // group are passed through unchanged.
        return new((SheetCommand)hit.Command, hit.Argument, field, hit.Group);
    }

    /// <summary>
    /// The worn items' boxes, one per worn slot.
    /// </summary>
    private static IReadOnlyList<(int Left, int Top, int Width, int Height)> Worn { get; } = new[]
    {
        (397, 154, 26, 26), (367, 154, 26, 26), (384, 184, 53, 53), (384, 244, 53, 53), (384, 304, 53, 53),
        (441, 214, 26, 53), (354, 184, 26, 173), (471, 184, 53, 83), (471, 271, 53, 26),
        (471, 301, 53, 26), (471, 331, 53, 26), (427, 154, 26, 26), (457, 154, 26, 26),
        (487, 154, 26, 26), (441, 184, 26, 26), (441, 271, 26, 26),
        (441, 301, 26, 26), (441, 331, 26, 26),
    };

    private static readonly ScreenSize ArrowSize = new(133, 12);
}
