/*
 * Lays out the inn screen as a list of ScreenElement values. It adds a name bar and portrait for
 * each party member, then a ball for each InnBall given, placed by a fixed switch. Roster pictures
 * follow in rows of five, then the two step buttons. Groups are numbered 1 to 5 in that order.
 */
namespace QUAVIRA.Core.Screens;

/// <summary>
/// The places of the inn screen's party panels, balls, roster pictures (five across) and
/// step buttons.
/// </summary>
public sealed class ClassicInnLayout
    : IInnLayout
{
    private static readonly ScreenSize Large = new(41, 40);
    private static readonly ScreenSize Small = new(29, 29);
    private static readonly ScreenSize Picture = new(59, 65);

    private const int RosterLeft = 120;
    private const int RosterTop = 44;
    private const int RosterStepX = 85;
    private const int RosterStepY = 111;
    private const int RosterRow = 5;

    public ScreenLayout Build(
        int partyCount,
        IReadOnlyList<InnBall> balls,
        IReadOnlyList<int> roster)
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

        foreach (var ball in balls)
        {
            // The id is the ball's enum value and the label its name; a value Place has no case
            // for falls back to 3:286.
            elements.Add(new ScreenElement(
                3,
                (int)ball,
                Place(ball),
                ScreenElementKind.Button,
                ball.ToString()));
        }

        for (int i = 0; i < roster.Count; i++)
        {
            // Rows of five run down the screen; roster index 7 (column 2, row 1) sits at 120 + 170
            // = 290, 44 + 111 = 155. The element id is the roster entry itself.
            int left = RosterLeft + (RosterStepX * (i % RosterRow));
            int top = RosterTop + (RosterStepY * (i / RosterRow));
            elements.Add(new ScreenElement(
                4,
                roster[i],
                ScreenArea.OfPicture(left, top, Picture),
                ScreenElementKind.Portrait,
                $"roster {roster[i]}"));
        }

        for (int button = 0; button < 2; button++)
        {
            elements.Add(new ScreenElement(
                5,
                button,
                ClassicInterface.Step(button),
                ScreenElementKind.Button,
                button == 0 ? "<" : ">"));
        }

        return new ScreenLayout(elements);
    }

    /// <summary>The place of each ball.</summary>
    private static ScreenArea Place(InnBall ball) => ball switch
    {
        InnBall.Create => ScreenArea.OfPicture(7, 208, Large),
        InnBall.Remove => ScreenArea.OfPicture(52, 208, Large),
        InnBall.Review => ScreenArea.OfPicture(67, 252, Small),
        InnBall.Pool => ScreenArea.OfPicture(35, 286, Small),
        InnBall.Exit => ScreenArea.OfPicture(67, 286, Small),
        _ => ScreenArea.OfPicture(3, 286, Small),
    };
}
