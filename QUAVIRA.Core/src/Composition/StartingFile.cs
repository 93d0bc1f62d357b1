using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The creature part of one start-entry, per nl3dc.h:nl_creat_start_entry.
/// </summary>
/// <remarks>
/// Present for most entries: the engine writes it for every live slot and kind
/// -1, so it is absent only where the lane is not provided.
/// </remarks>
/// <param name="Slot">A restored creature's slot, or -1 where none.</param>
/// <param name="Kind">The creature kind, or -1 for an unrestored slot.</param>
/// <param name="At">The creature's position, metres.</param>
/// <param name="Angles">The creature's orientation.</param>
/// <param name="Flags">The creature state flags word.</param>
public readonly record struct StartingCreatureEntry(
    int Slot,
    int Kind,
    Vec3 At,
    Vec3 Angles,
    int Flags);

/// <summary>
/// One mine's props and items from the start-entry, per nl3dc.c mine group
/// (lines 560-796) and nl3dc.h:start_item_entry.
/// </summary>
/// <param name="PropSlots">
/// One prop slot per prop, -1 where none — props are static or animated models
/// the lane binds.
/// </param>
/// <param name="PropPlaces">One world position per prop.</param>
/// <param name="Items">
/// The items in belt order: kind, subkind, and the item textures in
/// texture-frame order.
/// </param>
public sealed record StartingMineGroup(
    IReadOnlyList<int> PropSlots,
    IReadOnlyList<Vec3> PropPlaces,
    IReadOnlyList<(int Kind, int Subkind, IReadOnlyList<int> Textures)> Items);

/// <summary>
/// One start-entry, per nl3dc.c:nl3dcReadLevelFile lines 322-807 and the
/// start.c format pins.
/// </summary>
/// <param name="TextureFrames">The texture-frame banks, book-mapped slot or -1.</param>
/// <param name="Creature">The creature lane part, where the engine wrote it.</param>
public sealed record StartingEntry(
    IReadOnlyList<int> TextureFrames,
    StartingCreatureEntry? Creature)
{
    /// <summary>The mines that followed the creature part, in file order.</summary>
    /// <remarks>
    /// nl3dc.c nl3dcReadLevelFile reads one group per mine and stops on the
    /// first mine without a model id.
    /// </remarks>
    public IReadOnlyList<StartingMineGroup> Mines { get; init; } = Array.Empty<StartingMineGroup>();
}
