/*
 * Lays out the character creation stages as lists of ScreenElement values. Pictures places race,
 * sex, role or likeness choices. Abilities places eight score lines, and Skills places the part of
 * the skill list that the scroll state shows. Spells sets each spell name by its school in one of
 * two centred columns and adds six tabs. Every layout ends with the back ball, plus the continue
 * ball only when done is true. Spell name widths and the pointer-to-school lookup come from
 * functions given at construction, either directly or through a ClassicSheetLayout.
 */
namespace QUAVIRA.Core.Screens;

/// <summary>
/// The places of the character creation screens' pictures, abilities, skills, spells, tabs
/// and balls.
/// </summary>
public sealed class ClassicCreationLayout
    : ICreationLayout
{
    private readonly Func<ScreenPointer, int> schoolAt;
    private readonly Func<string, int> spellNameWidth;

    private static readonly ScreenSize Ball = new(29, 29);
    private static readonly ScreenSize Tab = new(29, 29);
    private static readonly ScreenSize Picture = new(59, 65);

    private const int PictureWidth = 59;
    private const int PictureHeight = 65;
    private const int PictureStep = 79;
    private const int FirstRow = 160;
    private const int SecondRow = 265;
    private const int SingleRow = 212;
    private const int RaceLeft = 132;
    private const int SexLeft = 251;
    private const int RoleLeft = 172;

    /// <summary>
    /// Indexed by ability number, not sorted by height: ability 0 sits at 286 and ability 1 at 192.
    /// </summary>
    private static System.ReadOnlySpan<int> AbilityY =>
        [286, 192, 210, 304, 322, 340, 228, 246];
    private const int LikenessArea = 440;
    private const int LikenessGap = 20;
    private const int PageLeft = 100;

    private const int BallX = 67;
    private const int BackY = 286;
    private const int ContinueY = 252;

    private const int BackOp = 4;
    private const int ContinueOp = 5;

    private const int AbilityLeft = 110;
    private const int AbilityRight = 257;

    private const int SkillLeft = 115;
    private const int SkillTop = 182;
    private const int SkillStep = 17;
    private const int SkillWidth = 123;
    private const int SkillHeight = 14;
    private const int SkillColumn = 139;

    private const int SpellLineTop = 189;
    private const int SpellLineStep = 10;
    private const int SpellHeight = 10;
    private const int LeftColumn = 386;
    private const int RightColumn = 480;
    private const int LeftLevels = 3;

    private const int TabLeft = 108;
    private const int TabStep = 34;
    private const int TabTop = 88;

    public ClassicCreationLayout(Func<ScreenPointer, int> schoolAt, Func<string, int> spellNameWidth)
    {
        this.schoolAt = schoolAt;
        this.spellNameWidth = spellNameWidth;
    }

    /// <summary>
    /// Takes the school lookup from the sheet layout's SchoolAt method.
    /// </summary>
    public ClassicCreationLayout(
        ClassicSheetLayout sheet,
        Func<string, int> spellNameWidth)
        : this(sheet.SchoolAt, spellNameWidth)
    {
    }

    public ScreenLayout Pictures(
        CreationStage stage,
        int count)
    {
        var elements = new List<ScreenElement>();
        for (int k = 0; k < count; k++)
        {
            // Race pictures run five to a row; k = 6 lands at 132 + 79 = 211 in the second row, at
            // 265. Sex and role pictures share one row, and any other stage is placed as a
            // likeness.
            var (left, top) = stage switch
            {
                CreationStage.Race => (RaceLeft + (PictureStep * (k % 5)), k < 5 ? FirstRow : SecondRow),
                CreationStage.Sex => (SexLeft + (PictureStep * k), SingleRow),
                CreationStage.Role => (RoleLeft + (PictureStep * k), SingleRow),
                _ => Likeness(k, count),
            };

            elements.Add(new ScreenElement(
                1,
                k,
                ScreenArea.OfPicture(left, top, Picture),
                ScreenElementKind.Button,
                $"{stage} {k}"));
        }

        elements.Add(BackBall());
        return new ScreenLayout(elements);
    }

    /// <summary>
    /// A likeness's place: up to four centered in one row, more split over two rows, the
    /// first row taking the larger half.
    /// </summary>
    private static (int Left, int Top) Likeness(int k, int count)
    {
        // Left(n) is the margin that centres n pictures 20 apart in the 440-wide area. For count 3
        // it gives (440 - 177 - 40) / 2 = 111, so k = 0 starts at 211.
        int Left(int n) => (LikenessArea - (PictureWidth * n) - (LikenessGap * (n - 1))) / 2;
        if (count <= 4)
        {
            return (Left(count) + PageLeft + (PictureStep * k), SingleRow);
        }

        // For five likenesses, first is 3, so k 0 to 2 fill the top row and k 3 and 4 the bottom
        // row, each row centred on its own count.
        int first = (count + 1) / 2;
        return k < first
            ? (Left(first) + PageLeft + (PictureStep * k), FirstRow)
            : (Left(count - first) + PageLeft + (PictureStep * (k - first)), SecondRow);
    }

    public ScreenLayout Abilities(bool done)
    {
        var elements = new List<ScreenElement>();
        for (int score = 0; score < AbilityY.Length; score++)
        {
            elements.Add(new ScreenElement(
                4,
                score,
                new ScreenArea(
                    AbilityLeft,
                    AbilityY[score] - 2,
                    AbilityRight,
                    AbilityY[score] + SkillHeight + 2),
                ScreenElementKind.Text,
                $"ability {score}"));
        }

        Balls(elements, done);
        return new ScreenLayout(elements);
    }

    public ScreenLayout Skills(
        IReadOnlyList<int> skills,
        bool done,
        ScrolledList scroll)
    {
        var elements = new List<ScreenElement>();
        // ScrolledList picks the entries shown and their column and row; the element id is the
        // skill value, not its list index.
        foreach (var (entry, column, row) in scroll.Shown(skills.Count))
        {
            int left = SkillLeft + (SkillColumn * column);
            int top = SkillTop + (SkillStep * row);
            elements.Add(new ScreenElement(
                5,
                skills[entry],
                new ScreenArea(left, top, left + SkillWidth, top + SkillHeight),
                ScreenElementKind.Text,
                $"skill {skills[entry]}"));
        }

        if (scroll.Scrolls(skills.Count))
        {
            ClassicSheetLayout.ScrollArrows(elements, 8, 0, false, scroll);
        }

        Balls(elements, done);
        return new ScreenLayout(elements);
    }

    public ScreenLayout Spells(
        IReadOnlyList<(int Index, int School, string Name, bool Taken)> spells,
        bool done)
    {
        var elements = new List<ScreenElement>();
        int onLine = 0;
        for (int i = 0; i < spells.Count; i++)
        {
            var (index, school, name, taken) = spells[i];

            // a school's spells go one line further down each
            onLine = (i > 0) && (spells[i - 1].School == school) ? onLine + 1 : 0;

            // Schools 0 to 2 use the left column and the others use the right, each school 44
            // lower than the one before it. School 0 starts at 189 + 44 = 233, and school 3 starts
            // at 189 + 0 = 189.
            int column = school < LeftLevels ? LeftColumn : RightColumn;
            int baseline = (SpellLineTop + (SpellLineStep * onLine))
                + (school < LeftLevels
                    ? 44 + (4 * 11 * school)
                    : -132 + (4 * 11 * school));
            int width = spellNameWidth(name);
            // Centres the name on its column with one pixel of margin each side; a 40-wide name in
            // the left column spans 386 - 20 - 1 = 365 to 407.
            int textLeft = column - (width / 2) - 1;

            // Taken spells get group 6 and the others group 0; the id is the spell's own index,
            // not its place in the list.
            elements.Add(new ScreenElement(
                taken ? 6 : 0,
                index,
                new ScreenArea(textLeft, baseline, textLeft + width + 2, baseline + SpellHeight),
                ScreenElementKind.Text,
                name));
        }

        // Six tabs, 34 apart from 108, all at height 88.
        for (int tab = 0; tab < 6; tab++)
        {
            elements.Add(new ScreenElement(
                7,
                tab,
                ScreenArea.OfPicture(TabLeft + (TabStep * tab), TabTop, Tab),
                ScreenElementKind.Button,
                string.Empty));
        }

        Balls(elements, done);
        return new ScreenLayout(elements);
    }

    public int SchoolAt(ScreenPointer pointer) => schoolAt(pointer);

    private static void Balls(List<ScreenElement> e, bool done)
    {
        e.Add(BackBall());
        if (done)
        {
            e.Add(new ScreenElement(
                3,
                ContinueOp,
                ScreenArea.OfPicture(BallX, ContinueY, Ball),
                ScreenElementKind.Button,
                "continue"));
        }
    }

    private static ScreenElement BackBall() => new(
        2,
        BackOp,
        ScreenArea.OfPicture(BallX, BackY, Ball),
        ScreenElementKind.Button,
        "back");
}
