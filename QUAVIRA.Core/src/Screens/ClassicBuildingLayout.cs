/*
 * Lays out a building screen as a list of ScreenElement values, each tagged with a group number
 * and an id. Build adds the party's name bars and portraits, then the optional item row with its
 * two arrows and the optional portrait grid. It then adds the balls, placed from a per-screen
 * table, followed by the step buttons, the skull and up to eight answers cut to fit. The fixed
 * places come from the constants and ball tables here and from ClassicInterface, and the font is
 * used only to cut and measure answers.
 */
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The places of a building screen's party panels, items, portraits, balls, step buttons,
/// skull and answers.
/// </summary>
public sealed class ClassicBuildingLayout(
    FontMetrics panelFont)
    : IBuildingLayout
{
    /// <summary>
    /// Read only by the answer loop in Build, which uses it to cut each answer and measure its
    /// width.
    /// </summary>
    private readonly FontMetrics font = panelFont;

    /// <summary>
    /// Picture sizes passed to ScreenArea.OfPicture: Large and Small for balls, Arrow for the item
    /// arrows, Portrait for each cell of the portrait grid.
    /// </summary>
    private static readonly ScreenSize Large = new(41, 40);
    private static readonly ScreenSize Small = new(29, 29);
    private static readonly ScreenSize Arrow = new(28, 28);
    private static readonly ScreenSize Portrait = new(59, 65);

    private const int MostAnswers = 8;
    private const int AnswerCut = 80;

    /// <summary>
    /// Passed to ClassicInterface.Skull, which picks a height from its table by the first value and
    /// subtracts the second from that height.
    /// </summary>
    private const int SkullSize = 0;
    private const int SkullScroll = 0;

    private const int ItemLeft = 156;
    private const int ItemStep = 70;
    private const int ItemTop = 307;
    private const int ItemWidth = 48;
    private const int ItemHeight = 43;
    private const int LeftArrowX = 116;
    private const int RightArrowX = 496;
    private const int ArrowY = 315;

    /// <summary>
    /// Portrait buttons fill rows of six; columns are 69 apart (59 wide plus 10) and each row sits
    /// 85 higher (65 tall plus 20).
    /// </summary>
    private const int PortraitLeft = 115;
    private const int PortraitTop = 260;
    private const int PortraitRow = 6;
    private const int PortraitGapX = 10;
    private const int PortraitGapY = 20;

    /// <summary>
    /// Each ball table is an expression-bodied property, so every read builds a new dictionary; the
    /// Places initializer reads each one once, and the screens that name the same property share
    /// that instance.
    /// </summary>
    private static IReadOnlyDictionary<int, (int Left, int Top, ScreenSize Size)> Eight =>
        Table((0, 7, 208, Large), (1, 52, 208, Large), (2, 3, 252, Small), (3, 35, 252, Small),
            (4, 67, 252, Small), (5, 3, 286, Small), (6, 35, 286, Small), (7, 67, 286, Small));

    private static IReadOnlyDictionary<int, (int Left, int Top, ScreenSize Size)> Shop =>
        Table((0, 7, 208, Large), (1, 52, 208, Large), (2, 67, 252, Small), (3, 3, 286, Small),
            (4, 35, 286, Small), (5, 67, 286, Small));

    /// <summary>
    /// Trade has no ball 3, and Specials and GuildSpecials differ only in the number of the
    /// top-left large ball, 0 in one and 7 in the other.
    /// </summary>
    private static IReadOnlyDictionary<int, (int Left, int Top, ScreenSize Size)> Trade =>
        Table((0, 7, 208, Large), (1, 52, 208, Large), (2, 67, 252, Small), (4, 35, 286, Small),
            (5, 67, 286, Small));

    private static IReadOnlyDictionary<int, (int Left, int Top, ScreenSize Size)> GuildMenu =>
        Table((0, 7, 208, Large), (1, 52, 208, Large), (2, 3, 252, Small), (3, 35, 252, Small),
            (4, 67, 252, Small), (5, 35, 286, Small), (6, 67, 286, Small));

    private static IReadOnlyDictionary<int, (int Left, int Top, ScreenSize Size)> Specials =>
        Table((0, 7, 208, Large), (4, 67, 252, Small), (5, 35, 286, Small), (6, 67, 286, Small));

    private static IReadOnlyDictionary<int, (int Left, int Top, ScreenSize Size)> GuildSpecials =>
        Table((7, 7, 208, Large), (4, 67, 252, Small), (5, 35, 286, Small), (6, 67, 286, Small));

    /// <summary>
    /// Keys each place by its ball number; ToDictionary throws on a repeated number, so a table may
    /// list a number only once.
    /// </summary>
    private static IReadOnlyDictionary<int, (int Left, int Top, ScreenSize Size)> Table(
        params (int Number, int Left, int Top, ScreenSize Size)[] balls) =>
        balls.ToDictionary(b => b.Number, b => (b.Left, b.Top, b.Size));

    /// <summary>The balls' places for each building screen, by ball number.</summary>
    private static readonly IReadOnlyDictionary<BuildingScreen, IReadOnlyDictionary<int, (int Left, int Top, ScreenSize Size)>> Places =
        new Dictionary<BuildingScreen, IReadOnlyDictionary<int, (int Left, int Top, ScreenSize Size)>>
        {
            [BuildingScreen.Tavern] = Table((0, 7, 208, Large), (1, 52, 208, Large), (2, 67, 252, Small), (3, 35, 286, Small), (4, 67, 286, Small)),
            [BuildingScreen.Shipyard] = Table((0, 7, 208, Large), (1, 52, 208, Large), (2, 3, 252, Small), (3, 67, 252, Small), (4, 35, 286, Small), (5, 67, 286, Small)),
            [BuildingScreen.TownHall] = Table((0, 7, 208, Large), (1, 52, 208, Large), (2, 3, 252, Small), (3, 67, 252, Small), (4, 35, 286, Small), (5, 67, 286, Small)),
            [BuildingScreen.YardBuy] = Table((0, 7, 208, Large), (3, 67, 252, Small), (4, 35, 286, Small), (5, 67, 286, Small)),
            [BuildingScreen.Bank] = Table((0, 7, 208, Large), (1, 52, 208, Large), (2, 67, 252, Small), (3, 67, 286, Small), (4, 35, 286, Small)),
            [BuildingScreen.Deposit] = Table((0, 7, 208, Large), (1, 52, 208, Large), (2, 67, 252, Small), (3, 67, 286, Small), (4, 35, 286, Small)),
            [BuildingScreen.Withdraw] = Table((0, 7, 208, Large), (1, 52, 208, Large), (2, 67, 252, Small), (3, 67, 286, Small), (4, 35, 286, Small)),
            [BuildingScreen.PawnShop] = Shop,
            [BuildingScreen.Dojo] = Shop,
            [BuildingScreen.PawnTrade] = Trade,
            [BuildingScreen.DojoTrade] = Trade,
            [BuildingScreen.PawnGuild] = GuildMenu,
            [BuildingScreen.DojoGuild] = GuildMenu,
            [BuildingScreen.PawnSpecials] = GuildSpecials,
            [BuildingScreen.DojoSpecials] = GuildSpecials,
            [BuildingScreen.PawnRoles] = Specials,
            [BuildingScreen.DojoRoles] = Specials,
            [BuildingScreen.PawnTraining] = GuildMenu,
            [BuildingScreen.DojoTraining] = GuildMenu,
            [BuildingScreen.Armory] = Eight, [BuildingScreen.MagicShop] = Eight, [BuildingScreen.Temple] = Eight,
            [BuildingScreen.ArmoryList] = Eight, [BuildingScreen.MageList] = Eight,
            [BuildingScreen.MageEnchant] = Eight, [BuildingScreen.TempleList] = Eight,
            [BuildingScreen.TempleBless] = Eight, [BuildingScreen.TempleRites] = Eight,
            [BuildingScreen.ArmoryGuild] = GuildMenu, [BuildingScreen.MageGuild] = GuildMenu, [BuildingScreen.TempleGuild] = GuildMenu,
            [BuildingScreen.ArmorySpecials] = GuildSpecials, [BuildingScreen.MageSpecials] = GuildSpecials, [BuildingScreen.TempleSpecials] = GuildSpecials,
            [BuildingScreen.ArmoryRoles] = Specials, [BuildingScreen.MageRoles] = Specials, [BuildingScreen.TempleRoles] = Specials,
            [BuildingScreen.ArmoryTraining] = GuildMenu, [BuildingScreen.MageTraining] = GuildMenu, [BuildingScreen.TempleTraining] = GuildMenu,
        };

    /// <summary>
    /// Group numbers are name bars 1, portraits 2, balls 3, steps 4, skull 5, answers 6, items 7,
    /// arrows 8 and portrait choices 9. The id is the party place, item value, portrait value, ball
    /// number, button index or answer line.
    /// </summary>
    public ScreenLayout Build(
        BuildingScreen screen,
        int partyCount,
        IReadOnlyList<BuildingBall> balls,
        IReadOnlyList<int> items,
        IReadOnlyList<string> answers,
        IReadOnlyList<int>? portraits = null)
    {
        var elements = new List<ScreenElement>();
        for (int i = 0; i < partyCount; i++)
        {
            elements.Add(new ScreenElement(1, i, ClassicInterface.NameBar(i), ScreenElementKind.NameBar));
        }

        for (int i = 0; i < partyCount; i++)
        {
            elements.Add(new ScreenElement(2, i, ClassicInterface.Portrait(i), ScreenElementKind.Portrait));
        }

        if (items != null)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Items step right by 70; for i = 2, left is 156 + 140 = 296, so the button spans
                // 296 to 344 across and 307 to 350 down.
                int left = ItemLeft + (ItemStep * i);
                elements.Add(new ScreenElement(
                    7,
                    items[i],
                    new ScreenArea(left, ItemTop, left + ItemWidth, ItemTop + ItemHeight),
                    ScreenElementKind.Button));
            }

            // An empty items list still gets both arrows; only a null list leaves the arrows out.
            elements.Add(new ScreenElement(8, 0, ScreenArea.OfPicture(LeftArrowX, ArrowY, Arrow), ScreenElementKind.Button, "<"));
            elements.Add(new ScreenElement(8, 1, ScreenArea.OfPicture(RightArrowX, ArrowY, Arrow), ScreenElementKind.Button, ">"));
        }

        if (portraits != null)
        {
            for (int k = 0; k < portraits.Count; k++)
            {
                // The row index is subtracted, so later rows climb the screen; for k = 7 (column
                // 1, row 1), left is 115 + 69 = 184 and top is 260 - 85 = 175.
                int left = PortraitLeft + (k % PortraitRow) * (Portrait.Width + PortraitGapX);
                int top = PortraitTop - (k / PortraitRow) * (Portrait.Height + PortraitGapY);
                elements.Add(new ScreenElement(9, portraits[k], ScreenArea.OfPicture(left, top, Portrait), ScreenElementKind.Button));
            }
        }

        // The screen must have an entry in Places, and every ball's number must be in that
        // screen's table; otherwise the dictionary indexer throws KeyNotFoundException.
        var places = Places[screen];
        foreach (var ball in balls)
        {
            var (Left, Top, Size) = places[ball.Number];
            elements.Add(new ScreenElement(
                3,
                ball.Number,
                ScreenArea.OfPicture(Left, Top, Size),
                ScreenElementKind.Button,
                ball.Text));
        }

        for (int button = 0; button < 2; button++)
        {
            elements.Add(new ScreenElement(
                4,
                button,
                ClassicInterface.Step(button),
                ScreenElementKind.Button,
                button == 0 ? "<" : ">"));
        }

        // The skull gets the same fixed arguments on every building screen, so its place never
        // depends on the screen.
        elements.Add(new ScreenElement(
            5,
            0,
            ClassicInterface.Skull(SkullSize, SkullScroll),
            ScreenElementKind.Button));

        // each answer is cut to what fits and gets its own width
        for (int i = 0; i < answers.Count && i < MostAnswers; i++)
        {
            string answer = answers[i];
            // Keeps the first n characters, where n is what StrMax returns for this text from
            // index 0 with limit AnswerCut. The width is then measured on the cut text, so the
            // answer's area matches what is drawn.
            answer = answer[..font.StrMax(answer, 0, AnswerCut)];
            int width = font.StrWidth(answer);
            elements.Add(new ScreenElement(6, i, ClassicInterface.Answer(i, width), ScreenElementKind.Text, answer));
        }

        return new ScreenLayout(elements);
    }
}
