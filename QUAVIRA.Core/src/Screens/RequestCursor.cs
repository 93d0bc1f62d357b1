namespace QUAVIRA.Core.Screens;

/// <summary>
///     The text request's blinking cursor: it starts off and turns on and
///     off every <see cref="BlinkMs"/> millis.
/// </summary>
public sealed class RequestCursor
{
    /// <summary>The cursor stays on, or off, this long.</summary>
    public const int BlinkMs = 200;

    private int _left = BlinkMs;

    /// <summary>The cursor is up this turn.</summary>
    public bool Shown { get; private set; }

    /// <summary>
    ///     Counts down the elapsed millis and flips the cursor once the blink
    ///     time is used up.
    /// </summary>
    public void Turn(int elapsedMs)
    {
        // A turn as long as the time left, or longer, flips the cursor once and restarts the full
        // blink; the surplus is not carried over.
        if (_left > elapsedMs)
        {
            _left -= elapsedMs;
            return;
        }

        Shown = !Shown;
        _left = BlinkMs;
    }
}
