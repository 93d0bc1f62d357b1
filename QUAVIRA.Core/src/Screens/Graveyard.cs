/*
 * Shows up to nine grave portraits on a three-by-three grid with an exit button. The screen ends
 * one turn after any click. Place maps a grave's index to the corner of its frame, and Layout
 * builds the elements from it. Turn first sets Pressed, which Layout draws on the exit button, and
 * the next call sets Done.
 */
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

public sealed record Grave(string Name, int Portrait);

public sealed class Graveyard
{
    public const int FrameWidth = 60;
    public const int FrameHeight = 66;
    public const int ExitX = 67;
    public const int ExitY = 286;
    public const int ExitSize = 34;

    private IReadOnlyList<Grave> _graves;
    private SoundCues? _sounds;
    private const int Columns = 3;
    private const int Rows = 3;
    private const int ColumnStep = FrameWidth + 9;
    private const int RowStep = FrameHeight + 45;
    private const int Left = 115;
    private const int Top = 54;
    private const int NameBelow = FrameHeight + 2;
    private const int NameAbove = -13;

    public Graveyard(IReadOnlyList<Grave> graves, SoundCues? sounds = null)
    {
        _graves = graves;
        _sounds = sounds;
    }

    public IReadOnlyList<Grave> Graves => _graves;
    public bool Pressed { get; private set; }
    public bool Done { get; private set; }

    /// <summary>
    /// Columns run left to right from n % 3, and rows count up from the bottom, so grave 0 sits
    /// bottom left. For n = 4, column 1 gives x = 69 + 115 = 184, and row 2 - 1 = 1 gives y = 111 +
    /// 54 = 165.
    /// </summary>
    public static (int X, int Y) Place(int n) => (ColumnStep * (n % Columns) + Left, RowStep * (Rows - 1 - n / Columns) + Top);

    public static (int X, int Y) NamePlace(int n)
    {
        var (x, y) = Place(n);
        // Names are centred on the frame: odd graves put theirs below it at y + 68, even ones
        // above it at y - 13.
        return (x + FrameWidth / 2, n % 2 != 0 ? y + NameBelow : y + NameAbove);
    }

    public ScreenLayout Layout
    {
        get
        {
            List<ScreenElement> elements = [];
            // Graves past the ninth get no element.
            for (int n = 0; n < Math.Min(_graves.Count, Columns * Rows); n++)
            {
                var (x, y) = Place(n);
                elements.Add(new ScreenElement((int)GraveCommand.Grave, n, ScreenArea.OfPicture(x, y, new ScreenSize(FrameWidth, FrameHeight)),
                    ScreenElementKind.Portrait, _graves[n].Name, false) { Inert = true });
            }
            elements.Add(new ScreenElement((int)GraveCommand.Exit, 0, ScreenArea.OfPicture(ExitX, ExitY, new ScreenSize(ExitSize, ExitSize)),
                ScreenElementKind.Button, "Exit", Pressed) { Inert = true });
            return new ScreenLayout(elements);
        }
    }

    public void Turn(ScreenPointer pointer)
    {
        if (Pressed)
        {
            Done = true;
            return;
        }
        // Any left or right click presses, wherever the pointer is.
        if (pointer.Clicked || pointer.RightClicked)
        {
            _sounds?.Play(23);
            Pressed = true;
        }
    }
}
