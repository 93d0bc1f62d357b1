namespace QUAVIRA.Core.Collision;

/// <summary>
/// A clip leaf by its number, the complement of the negative child index that stands for it in
/// the hull's nodes: ~-1 is leaf 0 (open) and ~-2 is leaf 1, the solid leaf
/// (<see cref="CollisionHull.Solid"/>).
/// </summary>
public enum LeafContents
{
    Solid = 1
}
