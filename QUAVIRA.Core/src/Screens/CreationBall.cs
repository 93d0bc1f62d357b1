namespace QUAVIRA.Core.Screens;

using QUAVIRA.Core.Sound;

/// <summary>
/// The pause while a creation screen's exit ball is pressed down.
/// </summary>
public sealed class CreationBall
{
    private SoundCues? _sounds;
    public CreationBall(SoundCues? sounds = null)
    {
        _sounds = sounds;
    }
    /// <summary>
    /// How long the ball stays down before the screen answers.
    /// </summary>
    public const int PressMs = 400;

    /// <summary>Which ball is sinking, None if nothing is.</summary>
    public CreationCommand Pressed { get; private set; }

    /// <summary>Milliseconds left of the sink.</summary>
    public int Left { get; private set; }

    /// <summary>Start the sink.</summary>
    public void Press(CreationCommand ball)
    {
        // Pressing while already sinking replaces the ball and restarts the full 400 ms.
        _sounds?.Play(23);
        Pressed = ball;
        Left = PressMs;
    }

    /// <summary>
    /// Advance the sink: the ball to report once it's done and goes back up, none while it has time
    /// left or nothing was being pressed.
    /// </summary>
    public CreationCommand Run(int elapsedMs)
    {
        if (Pressed == CreationCommand.None) return CreationCommand.None;
        // The test is strictly greater, so a frame covering exactly the time left finishes the
        // sink. From 400 with 100 ms frames the sink drops to 300, 200 and 100, and the fourth
        // frame reports the ball.
        if (Left > elapsedMs)
        {
            Left -= elapsedMs;
            return CreationCommand.None;
        }

        // The state is cleared before returning so each press is reported exactly once.
        var command = Pressed;
        Pressed = CreationCommand.None;
        Left = 0;
        return command;
    }
}
