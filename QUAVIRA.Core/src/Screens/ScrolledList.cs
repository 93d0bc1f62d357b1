namespace QUAVIRA.Core.Screens;

/// <summary>
/// One list of a skill page that scrolls when it holds more entries than fit.
/// </summary>
public sealed class ScrolledList(int columns)
{
    private int _columns = columns;

    /// <summary>
    /// Shown rows.
    /// </summary>
    public const int Rows = 10;

    /// <summary>
    /// Shown rows once the list scrolls, a row reserved for the arrows.
    /// </summary>
    public const int ScrolledRows = 9;

    public const int Up = 0;

    public const int Down = 1;

    private const int PressMs = 200;

    private readonly int[] _press = new int[2];

    public int Top { get; private set; }

    /// <summary>
    /// Never scroll, as the original does; the page shows only the entries that fit.
    /// </summary>
    public bool OriginalLimits { get; init; }

    /// <summary>
    /// Arrows are shown only when the list holds more entries than the unscrolled page.
    /// </summary>
    public bool Scrolls(int count)
    {
        // Two columns show 20 entries unscrolled, so a 21st skill turns the arrows on.
        return !OriginalLimits && count > _columns * Rows;
    }

    /// <summary>
    /// Entry index, column and row of each shown entry; rows run 0 to 9, or 0 to 8 when scrolling.
    /// </summary>
    public IEnumerable<(int Entry, int Column, int Row)> Shown(int count)
    {
        if (!Scrolls(count))
        {
            Top = 0;
            // Entries fill each column top to bottom. With 10 rows, entry 13 sits in column 1, row
            // 3.
            return Enumerable.Range(0, Math.Min(count, _columns * Rows)).Select(i => (i, i / Rows, i % Rows));
        }
        // The count may have shrunk since the last move, so Top is pulled back into range before
        // use.
        Top = Math.Clamp(Top, 0, Last(count));
        return Enumerable.Range(Top, Math.Min(count - Top, _columns * ScrolledRows))
            .Select(i => (i, (i - Top) / ScrolledRows, (i - Top) % ScrolledRows));
    }

    public void Move(int direction, int count)
    {
        if (Scrolls(count))
        {
            Top = Math.Clamp(Top + (direction * Step), 0, Last(count));
        }
    }

    public void Press(int arrow, int count)
    {
        _press[arrow] = PressMs;
        Move(arrow == Up ? -1 : 1, count);
    }

    public void CountDown(int elapsedMs)
    {
        for (int arrow = 0; arrow < _press.Length; arrow++)
        {
            _press[arrow] = Math.Max(0, _press[arrow] - elapsedMs);
        }
    }

    public bool Pressed(int arrow)
    {
        return _press[arrow] > 0;
    }

    /// <summary>
    /// A list of several columns moves a whole column at a time, a single column a row.
    /// </summary>
    private int Step => _columns > 1 ? ScrolledRows : 1;

    private int Last(int count)
    {
        int step = Step;
        // Called only while scrolling, so the overflow past the scrolled page is positive. It is
        // rounded up to a whole step. Two columns of 25 entries give (7 + 8) / 9 * 9 = 9, so the
        // page shows entries 9 to 24.
        return (count - (_columns * ScrolledRows) + step - 1) / step * step;
    }
}
