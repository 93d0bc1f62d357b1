namespace QUAVIRA.Core.Items;

/// <summary>
/// A notice, or a pair of taught names, shown for a while.
/// </summary>
public sealed class ItemNoticeBoard
{
    /// <summary>How long a notice is shown.</summary>
    public const int ShownMs = 2000;

    /// <summary>How long taught names are shown.</summary>
    public const int TaughtMs = 4000;

    private int _remaining;

    /// <summary>The notice, or nothing.</summary>
    public ItemNotice? Current { get; private set; }

    /// <summary>The two names put up by <see cref="Teach"/>, or nothing.</summary>
    public (string First, string Second)? Taught { get; private set; }

    /// <summary>
    /// Taught names and a notice never show at once. Each one clears the other and restarts the
    /// timer.
    /// </summary>
    public void Teach(string first, string second)
    {
        Current = null;
        Taught = (first, second);
        _remaining = TaughtMs;
    }

    public void Post(ItemNotice notice)
    {
        Current = notice;
        Taught = null;
        _remaining = ShownMs;
    }

    public void Tick(int elapsedMs)
    {
        if (_remaining <= 0) return;
        // From 2000, ticks of 1500 and then 600 clear both on the second tick.
        if (_remaining > elapsedMs) { _remaining -= elapsedMs; return; }
        _remaining = 0;
        Current = null;
        Taught = null;
    }
}
