/*
 * Builds the host frame input that a scripted walk feeds in, one frame at a time. A fixed phase
 * table chooses the walking buttons from the frame number alone. The richer overload then layers
 * scheduled extras onto that input when their frame matches: held or tapped buttons, clicks on
 * interface areas, world picks and dialog answers. The parse helpers turn comma, dash, colon and
 * at-sign separated text into those schedules. `Close` builds a frame that presses only the
 * close-window button.
 */
namespace QUAVIRA.Runner.Walk;

/// <summary>Thin scripted walker entry point: everything real is tested in <c>WalkGame</c>.</summary>
public static class WalkScript
{
    /// <summary>
    /// Milliseconds reported as elapsed on every scripted frame, so 30 frames cover 990 ms of game
    /// time.
    /// </summary>
    public const uint FrameMs = 33;

    /// <summary>
    /// Phases are in ascending `Until` order, and a frame takes the first phase whose `Until` is
    /// greater than it. For example, frame 130 gets TurnLeft because 120 &lt;= 130 &lt; 160. The
    /// closing `uint.MaxValue` entry catches every later frame with no buttons.
    /// </summary>
    private static readonly IReadOnlyList<(uint Until, QUAVIRA.HostApi.WalkButtons Buttons)> Phases =
    [
        (30, 0),             // standing still: the mode the game started in, untouched
        (120, QUAVIRA.HostApi.WalkButtons.Forward),
        (160, QUAVIRA.HostApi.WalkButtons.TurnLeft),
        (240, QUAVIRA.HostApi.WalkButtons.Forward),
        (300, QUAVIRA.HostApi.WalkButtons.Run | QUAVIRA.HostApi.WalkButtons.Forward),
        (310, QUAVIRA.HostApi.WalkButtons.None | QUAVIRA.HostApi.WalkButtons.Forward),
        (370, QUAVIRA.HostApi.WalkButtons.Forward),
        (420, QUAVIRA.HostApi.WalkButtons.TurnRight),
        (460, QUAVIRA.HostApi.WalkButtons.StepRight),
        (uint.MaxValue, 0)
    ];

    public static QUAVIRA.HostApi.FrameInput For(uint frame)
    {
        QUAVIRA.HostApi.WalkButtons buttons = Phases.First(p => frame < p.Until).Buttons;
        return new QUAVIRA.HostApi.FrameInput(frame, FrameMs, (ushort)buttons, 0, 0, -1);
    }

    /// <summary>
    /// A lone optional click becomes a one-element list. The walk phases still apply, and there is
    /// no fight click and no answers.
    /// </summary>
    public static QUAVIRA.HostApi.FrameInput For(uint frame, ScriptedClick? click) =>
        For(frame, click is { } c ? [c] : [], null, answers: null);

    private const int FightBall = 0, UseBall = 4;  // the classic dial's lower-right ball slots

    /// <summary>
    /// Steps run in a fixed order on one input value. Button holds and taps OR their bits together.
    /// Each `Click` overwrites the mouse position, so when several area clicks share a frame, the
    /// last one applied decides where the mouse lands.
    /// </summary>
    public static QUAVIRA.HostApi.FrameInput For(
        uint frame, IReadOnlyList<ScriptedClick> clicks, uint? fightAt, bool idle = false,
        IReadOnlyList<uint>? itemAt = null, (uint From, uint To)? forward = null,
        IReadOnlyList<uint>? disarmAt = null, (uint From, uint To)? lookDown = null,
        IReadOnlyList<ScriptedClick>? answers = null, IReadOnlyList<uint>? fightClockAt = null)
    {
        QUAVIRA.HostApi.FrameInput input = idle
            ? new QUAVIRA.HostApi.FrameInput(frame, FrameMs, 0, 0, 0, -1) : For(frame);
        // The hold range is half-open: "100-110" adds Forward on frames 100 to 109.
        if (forward is { } hold && frame >= hold.From && frame < hold.To)
            input = input with { PressedButtons = (ushort)(input.PressedButtons | (int)QUAVIRA.HostApi.WalkButtons.Forward) };
        if (fightAt == frame) input = Click(input, QUAVIRA.Core.Screens.ClassicInterface.ModeBall(FightBall));
        if (itemAt is not null)
        {
            // For `itemAt` [50, 80], frame 50 clicks the use ball and frame 80 scrolls by one.
            // With a duplicated frame, only its first position counts.
            int which = itemAt.ToList().IndexOf(frame);  // use the first, then scroll for the next
            if (which >= 0) input = Click(input, which == 0
                ? QUAVIRA.Core.Screens.ClassicInterface.ModeBall(UseBall)
                : QUAVIRA.Core.Screens.ClassicInterface.Scroll(1));
        }
        if (lookDown is { } look && frame >= look.From && frame < look.To)
            input = input with { PressedButtons = (ushort)(input.PressedButtons | (int)QUAVIRA.HostApi.WalkButtons.LookDown) };
        if (disarmAt is not null && disarmAt.Contains(frame))
            input = input with { PressedButtons = (ushort)(input.PressedButtons | (int)QUAVIRA.HostApi.WalkButtons.Disarm) };
        if (fightClockAt is not null && fightClockAt.Contains(frame))
            input = input with { PressedButtons = (ushort)(input.PressedButtons | (int)QUAVIRA.HostApi.WalkButtons.FightClock) };
        // If two picks share a frame, the later one's `Pick` replaces the earlier
        // `PickedObjectId`.
        foreach (ScriptedClick c in clicks)
            if (c.Frame == frame)
                input = input with
                {
                    PressedButtons = (ushort)(input.PressedButtons | (int)QUAVIRA.HostApi.WalkButtons.Use),
                    PickedObjectId = c.Pick
                };
        // Answer picks are one-based, so pick 1 selects answer index 0.
        foreach (ScriptedClick c in answers ?? [])
            if (c.Frame == frame) input = Click(input, QUAVIRA.Core.Screens.ClassicInterface.Answer(c.Pick - 1, QUAVIRA.Core.Screens.ClassicInterface.AnswerWidth));
        return input;
    }

    /// <summary>
    /// Puts the mouse one pixel inside the area's top-left corner. It adds left-pressed and
    /// left-held to the pointer bits already set.
    /// </summary>
    private static QUAVIRA.HostApi.FrameInput Click(QUAVIRA.HostApi.FrameInput input, QUAVIRA.Core.Screens.ScreenArea area) =>
        input with
        {
            MouseX = (short)(area.Left + 1), MouseY = (short)(area.Top + 1),
            Pointer = input.Pointer | QUAVIRA.HostApi.PointerButtons.LeftPressed | QUAVIRA.HostApi.PointerButtons.LeftHeld
        };

    /// <summary>
    /// "30-90" gives (30, 90). Null text, or text without exactly two dash-separated parts, gives
    /// null. A non-numeric part makes `uint.Parse` throw.
    /// </summary>
    public static (uint From, uint To)? ParseHold(string? text)
    {
        string[]? parts = text?.Split('-');
        return parts is [{ } from, { } to] ? (uint.Parse(from), uint.Parse(to)) : null;
    }

    /// <summary>Frames to inject one Leftshift tap (the terminal's fight-clock display toggle) on.</summary>
    public static IReadOnlyList<uint> ParseFrames(string? text) =>
        text is null ? [] : [.. text.Split(',').Select(uint.Parse)];

    /// <summary>`effect@frame` or `effect@frame:value`, comma-separated; a missing value is -1.</summary>
    public static IReadOnlyList<(uint, int, int)> ParseEffects(string? text) =>
        text is null ? [] : [.. text.Split(',').Select(t =>
        {
            // "3@120:5" yields (120, 3, 5) and "7@40" yields (40, 7, -1). The tuple order is
            // frame, effect, value. An entry without '@' throws on `parts[1]`.
            string[] parts = t.Split('@');
            string[] when = parts[1].Split(':');
            return (uint.Parse(when[0]), int.Parse(parts[0]), when.Length > 1 ? int.Parse(when[1]) : -1);
        })];

    /// <summary>
    /// Carries only the close-window bit, with no mouse or walking buttons.
    /// </summary>
    public static QUAVIRA.HostApi.FrameInput Close(uint frame) =>
        new(frame, FrameMs, (ushort)QUAVIRA.HostApi.WalkButtons.CloseWindow, 0, 0, -1);
}

/// <summary>A scripted click: the frame it lands on and what it picks.</summary>
public readonly record struct ScriptedClick(uint Frame, int Pick)
{
    /// <summary>`frame:pick`; the pick is one-based because answers are `pick - 1`.</summary>
    public static ScriptedClick? Parse(string? text)
    {
        // "12:2" gives a click on frame 12 picking 2. Any other shape gives null.
        string[]? parts = text?.Split(':');
        return parts is [{ } frame, { } pick] ? new ScriptedClick(uint.Parse(frame), int.Parse(pick)) : null;
    }

    /// <summary>
    /// `.Value` throws when an entry does not parse, so one malformed entry fails the whole list.
    /// </summary>
    public static IReadOnlyList<ScriptedClick> ParseAll(string? text) =>
        text is null ? [] : [.. text.Split(',').Select(t => Parse(t)!.Value)];
}
