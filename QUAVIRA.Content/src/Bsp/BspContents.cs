namespace QUAVIRA.Content.Bsp;

/// <summary>The negative contents codes a BSP leaf or clip node can carry
/// instead of a child index: there is no geometry below them, only the
/// contents filling the space.</summary>
public enum BspContents
{
    /// <summary>
    /// ReadLeaf casts raw file values to this enum, so these numbers must stay as they are.
    /// </summary>
    Empty = -1,
    Solid = -2,
    Water = -3,
    Slime = -4,
    Lava = -5,
    Sky = -6,
}
