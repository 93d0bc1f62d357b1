namespace QUAVIRA.Core.Items;

/// <summary>
/// Which message a trade wrote.
/// </summary>
public enum TradeLine
{
    /// <summary>
    /// Passed to INpcTradeSeams.Line. Bought is 0.
    /// </summary>
    Bought,
    Sold,
    NotWanted,
}
