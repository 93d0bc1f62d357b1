namespace QUAVIRA.Core.Items;

/// <summary>
/// What a price is asked for.
/// </summary>
public enum PriceFor
{
    /// <summary>
    /// Buy is 0, so an unset PriceFor asks the buy price.
    /// </summary>
    Buy,
    Sale,
    Repair,
    Identify,
}
