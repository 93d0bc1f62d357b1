namespace QUAVIRA.Core.Screens;

/// <summary>
///     A request window's layout: a 304x143 window centred across the screen
///     with its prompt and a left and a right button; the text form adds the
///     prompt lines, an input field and the input line with its cursor.
/// </summary>
public sealed class ClassicRequestLayout : IRequestLayout
{
    // the window's size
    private const int WindowWidth = 304;
    private const int WindowHeight = 143;

    // the screen's centre and the view's bottom
    private const int CentreX = 320;
    private const int ViewBottom = 374;

    // the second prompt line's top in a description request
    private const int Margin = 28;

    private const int LeftButtonX = 25;
    private const int RightButtonX = 244;
    private const int ButtonY = 94;
    private const int ButtonSize = 34;
    public const int PromptLine = 0;
    public const int InputField = 2;
    public const int InputLine = 3;
    public const int InputLineSmall = 4;
    public const int TextFrameSet = 1;
    public const int OkLook = 1;
    public const int CancelLook = 2;
    private const int PromptHeight = 16;

    // the input field, relative to the window
    private const int FieldX = 43;
    private const int FieldY = 53;
    private const int FieldWidth = 220;
    private const int FieldHeight = 17;

    private ScreenLayout _built = ScreenLayout.Empty;

    /// <summary>The window's screen area.</summary>
    public static ScreenArea Window =>
        new(Left, Top, Left + WindowWidth, Top + WindowHeight);

    /// <summary>
    /// 320 - 152 = 168, so the window spans x 168 to 472 and y 203 to 346.
    /// </summary>
    private static int Left => 320 - WindowWidth / 2;

    private static int Top => 203;

    /// <summary>The window and its two buttons, the command id carried per button.</summary>
    public ScreenLayout Build(string text, int pressed) =>
        _built = new ScreenLayout(
        [
            new ScreenElement(PromptLine, 0, Window, ScreenElementKind.Text, text),
            new ScreenElement((int)RequestCommand.Left, 0, Button(LeftButtonX),
                ScreenElementKind.Button, "") { Pressed = pressed == 1 },
            new ScreenElement((int)RequestCommand.Right, 1, Button(RightButtonX),
                ScreenElementKind.Button, "") { Pressed = pressed == 0 },
        ]);

    /// <summary>
    ///     The window with its prompt lines (split at '~': two for a
    ///     description, one otherwise), the input field, the input line with
    ///     the text and the cursor while it is shown, and the two buttons; the
    ///     right button takes the ok look for a name and the cancel look else.
    /// </summary>
    public ScreenLayout BuildText(TextRequestForm form, string prompt,
        string text, bool cursor, int pressed)
    {
        var lines = prompt.Split('~');
        // A description has two prompt lines, at 12 and 28 below the top; other forms have one at
        // 22. Lines beyond these are not shown.
        int[] tops = form == TextRequestForm.Description ? [12, Margin] : [22];
        var elements = new List<ScreenElement>();
        for (var i = 0; i < Math.Min(lines.Length, tops.Length); i++)
        {
            elements.Add(new ScreenElement(PromptLine, i,
                new ScreenArea(Left, Top + tops[i], Left + WindowWidth, Top + tops[i] + PromptHeight),
                ScreenElementKind.Text, lines[i]));
        }

        elements.Add(new ScreenElement(0, InputField,
            new ScreenArea(Left + FieldX, Top + FieldY, Left + FieldX + FieldWidth - 1,
                Top + FieldY + FieldHeight - 1),
            ScreenElementKind.Text, ""));

        // (220 - 2) / 2 = 109, so the input line runs from Left + 42 to Left + 261: 220 wide,
        // starting one pixel left of the field.
        var input = new ScreenArea(Left + FieldX + (FieldWidth - 2) / 2 - 110, Top + FieldY,
            Left + FieldX + (FieldWidth - 2) / 2 + 110 - 1, Top + FieldY + FieldHeight - 1);
        // Variant -1 leaves the cursor frame off.
        elements.Add(new ScreenElement(
            0, form == TextRequestForm.Description ? InputLineSmall : InputLine,
            input, ScreenElementKind.Text, text) { Variant = cursor ? TextFrameSet : -1 });

        // Name takes 1, the ok look; every other form takes 2, the cancel look.
        var okLook = form == TextRequestForm.Name ? 1 : 2;
        // Pressed 1 lights the left button and 0 the right; -1 lights neither.
        elements.Add(new ScreenElement((int)RequestCommand.Left, 0, Button(LeftButtonX),
            ScreenElementKind.Button, "") { Pressed = pressed == 1, Variant = OkLook });
        elements.Add(new ScreenElement((int)RequestCommand.Right, okLook, Button(RightButtonX),
            ScreenElementKind.Button, "") { Pressed = pressed == 0, Variant = okLook });

        // Pick reads the last layout built, so it sees the empty layout until the first build.
        return _built = new ScreenLayout(elements);
    }

    /// <summary>The command under the pointer.</summary>
    public RequestCommand Pick(ScreenPointer pointer) =>
        (RequestCommand)_built.FieldAt(pointer.X, pointer.Y);

    /// <summary>
    /// Buttons are 34 square: the left at x 193 to 227, the right at 412 to 446, both at y 297 to
    /// 331.
    /// </summary>
    private static ScreenArea Button(int x) =>
        new(Left + x, Top + ButtonY, Left + x + ButtonSize, Top + ButtonY + ButtonSize);
}
