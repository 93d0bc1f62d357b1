using System.Diagnostics;

namespace QUAVIRA.Host.Common;

/// <summary>
/// How many ticks of game time pass between two frames. The count is the wall-clock milliseconds since
/// the frame before, carried forward, so a frame that comes late makes up the time it missed; and an
/// interval that is within a little of a whole number of refreshes counts as exactly those refreshes,
/// so a paced display gives an even count.
/// </summary>
internal sealed class FrameClock
{
    // How far an interval may miss a whole number of refreshes and still count as those refreshes.
    private const double PacedWithinMs = 1.5;
    private readonly Func<double> _wall;
    private readonly double _refreshMs;
    private double _lastWall;
    private double _counted;
    private long _given;

    /// <param name="refreshMs">The refresh in milliseconds (1000 over its hertz), from
    /// <see cref="RefreshMs"/> - or zero, which keeps the wall-clock count.</param>
    public FrameClock(double refreshMs = 0, uint shortest = 1,
        uint longest = 100, Func<double> wallMs = null)
    {
        // A stopwatch is made only when no wall-clock source is passed in.
        Stopwatch clock = wallMs is null ? Stopwatch.StartNew() : null;
        _wall = wallMs ?? (() => clock.Elapsed.TotalMilliseconds);
        _lastWall = _wall();
        _counted = _lastWall;
        // The first Next counts only the time since construction.
        _given = (long)Math.Floor(_counted);
        _refreshMs = refreshMs;
        Shortest = shortest;
        Longest = longest;
    }

    /// <summary>The fewest ticks a frame is given - a frame that comes quickly is still given this many.</summary>
    public uint Shortest { get; }

    /// <summary>The most a frame is given at once - a longer wait counts as this, and the rest is dropped.</summary>
    public uint Longest { get; }

    /// <summary>How long a refresh at <paramref name="hertz"/> is, in the milliseconds <see cref="FrameClock"/>
    /// counts; zero while unpaced or below 20 Hz.</summary>
    public static double RefreshMs(float hertz, bool paced) => paced && hertz >= 20 ? 1000d / hertz : 0;

    public uint Next()
    {
        double wall = _wall();
        double interval = wall - _lastWall;
        _lastWall = wall;
        // An interval within a little of a whole number of refreshes counts as exactly those refreshes.
        double covered = _refreshMs > 0 ? Math.Round(interval / _refreshMs) : 0;
        // At 60 Hz (16.667 ms), an interval of 17.5 misses one refresh by 0.83 and counts as
        // 16.667. An interval of 35 misses two by 1.67 and counts as 35. An interval of 7 rounds
        // to zero refreshes and counts as 7.
        _counted += covered >= 1 && Math.Abs(interval - covered * _refreshMs) < PacedWithinMs
            ? covered * _refreshMs
            : interval;
        // A count more than two refreshes away from the wall-clock drops its drift and follows the wall-clock again.
        if (Math.Abs(_counted - wall) > 2 * _refreshMs)
            _counted = wall;
        // Fractions of a millisecond stay in _counted and are given once they add up to a whole
        // tick.
        long wanted = (long)Math.Floor(_counted) - _given;
        if (wanted > Longest)
        {
            // A spike: the frame is given the longest and the rest of the wait is dropped.
            _given = (long)Math.Floor(_counted);
            // Moving _given up to the count drops the rest of the wait, so it is never paid out
            // later.
            return Longest;
        }
        // Raising a quick frame to Shortest puts _given ahead of the count. Wanted then goes zero
        // or negative until the wall clock catches up, and each of those frames still gets
        // Shortest.
        wanted = Math.Max(wanted, Shortest);
        _given += wanted;
        return (uint)wanted;
    }

    /// <summary>
    /// Counts from now rather than from before this point, so that time spent away from the frames is not
    /// made up in one long frame.
    /// </summary>
    public void Restart()
    {
        // The same start as the constructor: everything counts from the present wall-clock
        // reading.
        _lastWall = _wall();
        _counted = _lastWall;
        _given = (long)Math.Floor(_counted);
    }
}
