using QUAVIRA.Core;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Content.Objects;

/// <summary>
/// One 32-byte entry of a level object list: a full 32-bit type id, a position, and parameters.
/// </summary>
/// <param name="Number">The object's 32-bit type number.</param>
/// <param name="Kind">The object's kind.</param>
/// <param name="TypeId">The full 32-bit type id.</param>
/// <param name="Position">X, Y, Z position.</param>
/// <param name="Rotation">Heading, pitch, roll angles.</param>
/// <param name="Parameter">Weapon amount / mine delay.</param>
/// <param name="StartsOff">Whether the object appears deactivated.</param>
/// <param name="Slot">The 0-based slot (file order) by which the object is referenced.</param>
public readonly record struct LevelObjectEntry(int Number, ObjectKind Kind, int TypeId,
    Vec3 Position, Vec3 Rotation, int Parameter, bool StartsOff, int Slot);

/// <summary>
/// One group entry of <c>Lnn_2OBJ.DAT</c>: the group's member slots and its item list.
/// </summary>
/// <param name="Group">The 1-based group number.</param>
/// <param name="PropSlots">The <see cref="LevelObjectEntry.Slot"/> values of the group's
/// members, file order.</param>
/// <param name="Items">The group's item list: (<c>treasurelist</c> index; <c>typeid</c>), in
/// order.</param>
/// <param name="AfterEntry">The entry the group follows.</param>
public sealed record MineGroup(int Group, IReadOnlyList<int> PropSlots,
    IReadOnlyList<(int List, int TypeId)> Items, int AfterEntry);

/// <summary>
/// One level's object list (<c>Lnn_OBJ.DAT</c>) together with its header arrays.
/// </summary>
/// <param name="Entries">The objects, in file order.</param>
/// <param name="ObjectTags">The per-BSP-node object-tag table; may be <c>null</c>.</param>
/// <param name="BspObjectFirst">The per-BSP-node first-object list; may be <c>null</c>.</param>
/// <param name="BspObjectNext">The next-in-BSP/level link (entry-index based).</param>
/// <param name="ObjectCount">The header entry count.</param>
/// <param name="CreatureCount">The header creature count.</param>
public sealed record LevelObjects(
    IReadOnlyList<LevelObjectEntry> Entries,
    int[]? ObjectTags,
    int[]? BspObjectFirst,
    int BspObjectNext,
    int ObjectCount,
    int CreatureCount)
{
    /// <summary>The mine groups, empty by default.</summary>
    public IReadOnlyList<MineGroup> MineGroups { get; init; } = [];
}
