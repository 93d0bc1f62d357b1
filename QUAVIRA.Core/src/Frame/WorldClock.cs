namespace QUAVIRA.Core.Frame;

/// <summary>The game world's clock: seconds at the options speed, the hour and minute, the hourly bell
/// flag and the moon's orbit position.</summary>
public sealed class WorldClock
{
    private const uint MsPerSecond = 1000;
    private const uint SecondsPerMinute = 60;
    private const uint MinutesPerHour = 60;
    private const uint HoursPerDay = 24;
    private const uint MinutesPerDay = 1440;
    private const uint HhmmHour = 100;
    private const uint DdhhmmDay = 10000;

    private const double MoonPerMinute = 0.033898305;
    private const int MoonSteps = 1440;

    public int Speed = 12;
    public uint Seconds;
    public uint RemainderMs;
    public uint Hhmm;
    public int SecondsElapsed;
    /// <summary>
    /// uint.MaxValue matches no hour, so the first Update raises NewHour.
    /// </summary>
    public uint BellHour = uint.MaxValue;
    public short NewHour;
    public int MoonOrbit;

    /// <summary>Frames pumped, whether or not the clock advanced.</summary>
    public long Pumps { get; private set; }

    /// <summary>Counts the frame and advances the clock where this install keeps time.</summary>
    public void PumpTick(int frameMs, int statusFlag, NetRole net)
    {
        ++Pumps;
        if (net.KeepsTime && statusFlag == 1)
            Update(frameMs);
    }

    /// <summary>Advances the clock by <paramref name="ms"/> real milliseconds at the clock speed.</summary>
    public void Update(int ms)
    {
        uint elapsedMs = unchecked((uint)ms) + RemainderMs;
        // Speed is game seconds per real second and must not be zero; at 12, 100 ms gives 1
        // second.
        uint seconds = unchecked((uint)(int)(elapsedMs * Speed) / MsPerSecond);
        Seconds += seconds;
        // Only the real ms the whole seconds did not use are kept: 100 - 1000 / 12 = 17.
        elapsedMs -= unchecked((uint)((int)(seconds * MsPerSecond) / Speed));
        uint minute = Seconds / SecondsPerMinute;
        // This counts hours from zero, not hours of the day, so any change rings, even one
        // backwards.
        uint hour = minute / MinutesPerHour;
        // Minute 1440 gives 48.8 before X87.Chop.
        MoonOrbit = X87.Chop(minute * MoonPerMinute) % MoonSteps;
        if (hour != BellHour)
        {
            BellHour = hour;
            NewHour = 1;
        }
        // Seconds of 55800 give minute 930 and hour 15, so Hhmm is 1530.
        Hhmm = hour % HoursPerDay * HhmmHour + Seconds / SecondsPerMinute % MinutesPerHour;
        SecondsElapsed = unchecked((int)seconds);
        RemainderMs = elapsedMs;
    }

    public void CopyFrom(WorldClock other)
    {
        Speed = other.Speed; Seconds = other.Seconds; RemainderMs = other.RemainderMs; Hhmm = other.Hhmm;
        BellHour = other.BellHour; NewHour = other.NewHour; MoonOrbit = other.MoonOrbit;
        SecondsElapsed = other.SecondsElapsed; Pumps = other.Pumps;
    }

    public void SetSeconds(uint seconds)
    {
        Seconds = seconds;
        RemainderMs = 0;
        BellHour = uint.MaxValue;
        Update(0);
    }

    /// <summary>Sets the clock from a DDHHMM value.</summary>
    public void SetDayHourMinute(uint ddhhmm)
    {
        uint days = ddhhmm / DdhhmmDay;
        uint hours = ddhhmm / HhmmHour % HhmmHour;
        uint minutes = ddhhmm % HhmmHour;
        RemainderMs = 0;
        // 21430 is day 2 at 14:30: (2880 + 840 + 30) * 60 = 225000. Hours and minutes are not
        // range checked.
        Seconds = (days * MinutesPerDay + hours * MinutesPerHour + minutes) * SecondsPerMinute;
        BellHour = uint.MaxValue;
        Update(0);
    }
}
