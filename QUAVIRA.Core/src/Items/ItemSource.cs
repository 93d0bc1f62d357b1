namespace QUAVIRA.Core.Items;

/// <summary>
/// Where an item came from.
/// </summary>
public enum ItemSource
{
    /// <summary>
    /// Found and Whole also appear in MakeMode. The two enums are separate types, so convert
    /// between them by name, not by cast.
    /// </summary>
    Found,
    Whole,
    Handed,
}
