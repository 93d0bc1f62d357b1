namespace QUAVIRA.Core.Screens;

/// <summary>
/// The places of the interface parts the classic screens share: the party's name bars and
/// portraits, the options, the step and scroll buttons, the mode balls, the repeat buttons,
/// the skull, the answers and the trap's buttons.
/// </summary>
public static class ClassicInterface
{
    /// <summary>The viewing window's left edge.</summary>
    public const int ViewLeft = 100;

    /// <summary>The viewing window's right edge.</summary>
    public const int ViewRight = 540;

    /// <summary>The viewing window's bottom edge.</summary>
    public const int ViewBottom = 374;

    /// <summary>
    /// Each party slot is an 80-tall panel at the right edge: slot 2's name bar spans 543 to 637
    /// and 162 to 176, its portrait box 540 to 640 and 160 to 240.
    /// </summary>
    private const int NameLeft = 543;
    private const int NameWidth = 94;
    private const int NameTop = 2;
    private const int NameBottom = 16;
    private const int PanelStep = 80;
    private const int PortraitLeft = 540;
    private const int PortraitWidth = 100;
    /// <summary>
    /// Option slot s spans 3 + 32s to 32(s + 1), so each is 29 wide with a 3-pixel gap; slot 2
    /// covers 67 to 96.
    /// </summary>
    private const int OptionLeft = 3;
    private const int OptionStep = 32;
    private const int OptionTop = 443;
    private const int OptionBottom = 472;
    /// <summary>
    /// Both step buttons sit at Y:176 and are 23 by 25.
    /// </summary>
    private const int StepY = 176;
    private const int PreviousX = 12;
    private const int NextX = 64;
    private const int ScrollX = 4;
    /// <summary>
    /// SkullY reuses ScrollDownY, so moving the lower scroll arrow also moves the kind-0 skull.
    /// </summary>
    private const int ScrollUpY = 320;
    private const int ScrollDownY = 424;
    /// <summary>
    /// Kinds 0 and 1 share X:515; only kind 2 uses TrapSkullX.
    /// </summary>
    private const int SkullX = 515;
    private const int TrapSkullX = 295;
    private const int AnswerLeft = 11;
    private const int AnswerTop = 348;
    private const int AnswerStep = 9;
    private const int AnswerHeight = 8;
    private const int AnswerWidest = 76;
    /// <summary>
    /// Trap buttons are 34 wide and 39 apart, a 5-pixel gap; button 2 starts at X:403.
    /// </summary>
    private const int TrapButtonLeft = 325;
    private const int TrapButtonStep = 39;
    private const int TrapButtonTop = 440;

    /// <summary>The step buttons' size.</summary>
    public static ScreenSize StepSize => new(23, 25);

    /// <summary>
    /// The mode balls' sizes: modes 0 and 1 are 41 by 40, the others 29 by 29.
    /// </summary>
    public static ScreenSize ModeBallSize(int mode) => mode switch
    {
        0 or 1 => new ScreenSize(41, 40),
        _ => new ScreenSize(29, 29),
    };

    /// <summary>The skull's size.</summary>
    public static ScreenSize SkullSize => new(PreviousX, 17);

    /// <summary>A scroll arrow's size: 92 by 17 for the first, 92 by 16 for the second.</summary>
    public static ScreenSize ScrollSize(int button) =>
        button == 0 ? new ScreenSize(92, 17) : new ScreenSize(92, 16);

    /// <summary>An answer's line: nine apart, eight tall, as wide as its text.</summary>
    public static ScreenArea Answer(int line, int textWidth) =>
        new(AnswerLeft, AnswerTop + (AnswerStep * line), AnswerLeft + textWidth + 2, AnswerTop + (AnswerStep * line) + AnswerHeight);

    /// <summary>The widest an answer may be.</summary>
    public static int AnswerWidth => AnswerWidest;

    /// <summary>The eight mode balls' places and modes.</summary>
    public static IReadOnlyList<(int Left, int Top, int Mode)> ModeBalls { get; } = new[]
    {
        (Left: 7, Top: 208, Mode: 0), (Left: 52, Top: 208, Mode: 1), (Left: 3, Top: 252, Mode: 2), (Left: 35, Top: 252, Mode: 4),
        (Left: 67, Top: 252, Mode: 3), (Left: 3, Top: 286, Mode: 5), (Left: 35, Top: 286, Mode: 6), (Left: 67, Top: 286, Mode: 7),
    };

    /// <summary>The two repeat buttons: 24 and 35 wide, 10 tall, at 16:409 and 48:409.</summary>
    public static IReadOnlyList<(int Left, int Top, int Width, int Height)> RepeatButtons { get; } = new[]
    {
        (Left: 16, Top: 409, Width: 24, Height: 10), (Left: 48, Top: 409, Width: 35, Height: 10),
    };

    private static readonly ScreenSize TrapButtonSize = new(34, 34);

    /// <summary>
    /// Skull kinds outside 0 to 2 throw IndexOutOfRangeException when indexing this array.
    /// </summary>
    private static readonly int[] SkullY = [ScrollDownY, 424, 452];

    /// <summary>The panel's name bar, 80 lower for each party slot.</summary>
    /// <param name="place">A zero-based place in the party.</param>
    public static ScreenArea NameBar(int place) =>
        new(NameLeft, NameTop + (PanelStep * place), NameLeft + NameWidth, NameBottom + (PanelStep * place));

    /// <summary>The portrait's box, 80 lower for each party slot.</summary>
    /// <param name="place">A zero-based place in the party.</param>
    public static ScreenArea Portrait(int place) =>
        new(PortraitLeft, PanelStep * place, PortraitLeft + PortraitWidth, PanelStep * (place + 1));

    /// <summary>An option's place, 32 apart from the left.</summary>
    public static ScreenArea Option(int slot) =>
        new(OptionLeft + (OptionStep * slot), OptionTop, OptionStep * (slot + 1), OptionBottom);

    /// <summary>A step button: the first at X:12, the second at X:64, both at Y:176.</summary>
    public static ScreenArea Step(int button) => ScreenArea.OfPicture(button == 0 ? PreviousX : NextX, StepY, StepSize);

    /// <summary>A scroll arrow's place: X:4, Y:320 for the first and Y:424 for the second.</summary>
    public static ScreenArea Scroll(int button) =>
        ScreenArea.OfPicture(4, button == 0 ? ScrollUpY : ScrollDownY, ScrollSize(button));

    /// <summary>A mode ball's place.</summary>
    /// <param name="index">A zero-based index into the list.</param>
    public static ScreenArea ModeBall(int index) =>
        ScreenArea.OfPicture(ModeBalls[index].Left, ModeBalls[index].Top, ModeBallSize(ModeBalls[index].Mode));

    /// <summary>A repeat button's place.</summary>
    public static ScreenArea Repeat(int button)
    {
        // Only buttons 0 and 1 exist; any other number throws when indexing the list.
        var (left, top, width, height) = RepeatButtons[button];
        return new ScreenArea(left, top, left + width, top + height);
    }

    /// <summary>The skull's place.</summary>
    /// <param name="size">The skull's kind: 0 and 1 at X:515, 2 the trap's at X:295.</param>
    /// <param name="scroll">How far the skull is moved up.</param>
    public static ScreenArea Skull(int size, int scroll) =>
        ScreenArea.OfPicture(size == 2 ? TrapSkullX : SkullX, SkullY[size] - scroll, SkullSize);

    /// <summary>The trap's buttons: from X:325, Y:440, 34 by 34, 39 apart.</summary>
    public static ScreenArea TrapButton(int button) =>
        ScreenArea.OfPicture(TrapButtonLeft + (TrapButtonStep * button), TrapButtonTop, TrapButtonSize);
}
