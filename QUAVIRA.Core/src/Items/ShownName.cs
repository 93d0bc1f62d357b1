namespace QUAVIRA.Core.Items;

/// <summary>
/// Which name an item shows.
/// </summary>
public enum ShownName
{
    /// <summary>
    /// Kind is 0, so an unset ShownName shows the kind's name.
    /// </summary>
    Kind,
    Unknown,
    Instance,
}
