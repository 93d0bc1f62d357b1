namespace QUAVIRA.Core.Screens;

/// <summary>
///     Paces the redraws: a frame comes due for every <see cref="RedrawMs"/>
///     millis that pass, at most a given number are taken at once, and less
///     than one frame's time is carried over.
/// </summary>
public sealed class RedrawPace
{
    /// <summary>One frame, in millis.</summary>
    public const int RedrawMs = 45;

    /// <summary>
    /// Starting at one full frame makes the first Take return one.
    /// </summary>
    private int _dueMs = RedrawMs;

    /// <summary>Starts the pacing over: one frame is due at once.</summary>
    public void Restart()
        => _dueMs = RedrawMs;

    /// <summary>Adds the elapsed millis; negative time counts as none.</summary>
    public void Pass(int elapsedMs)
        => _dueMs += Math.Max(0, elapsedMs);

    /// <summary>
    ///     Takes the frames due now, at most <paramref name="most"/>, and keeps
    ///     less than one frame's time owed.
    /// </summary>
    public int Take(int most = int.MaxValue)
    {
        var frames = Math.Min(most, _dueMs / RedrawMs);
        // With 200 millis due and most 2, two frames take 90 and the 110 left is cut to 44, so
        // frames over the limit are dropped, not owed.
        _dueMs = Math.Min(_dueMs - frames * RedrawMs, RedrawMs - 1);
        return frames;
    }
}
