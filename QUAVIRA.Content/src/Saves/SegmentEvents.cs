namespace QUAVIRA.Content.Saves;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The saved event data of a segment: the static triggers/bounds/specials/switches/traps, the
/// event queue with its occupancy bitmap and links, the entities and props, plus the encounter
/// spoke slots (<see cref="SavedSpokeSlots"/>) and the world-item list block.
/// </summary>
/// <param name="Occupied">The queue occupancy bitmap as its raw bytes (<see cref="OccupiedBytes"/>
/// long); <see cref="OccupiedSlots"/> reads it back as little-endian words.</param>
/// <param name="Queue">The queued events.</param>
public sealed record SegmentEvents(
    IReadOnlyList<SavedTrigger> Triggers,
    IReadOnlyList<SavedBoundArea> BoundAreas,
    IReadOnlyList<SavedSpecial> Specials,
    IReadOnlyList<SavedSwitch> Switches,
    IReadOnlyList<SavedTrap> Traps,
    IReadOnlyList<byte> Occupied,
    int QueueHead,
    int QueueTail,
    IReadOnlyList<short> QueuePrevious,
    IReadOnlyList<short> QueueNext,
    IReadOnlyList<SavedQueuedEvent> Queue,
    IReadOnlyList<SavedEntity> Entities,
    IReadOnlyList<SavedSwitchProp> SwitchProps,
    IReadOnlyList<SavedTrapProp> TrapProps)
{
    /// <summary>Bytes the occupancy bitmap serializes to.</summary>
    public const int OccupiedBytes = 64;

    /// <summary>Reads the occupancy bitmap as its sixteen little-endian int32 words.</summary>
    public IReadOnlyList<int> OccupiedSlots()
    {
        // Occupied needs at least 64 bytes or ToInt32 throws; bytes past 64 are ignored. Word i
        // reads bytes 4i to 4i+3, so word 2 comes from bytes 8-11.
        return [.. Enumerable.Range(0, 16).Select(i => BitConverter.ToInt32([.. Occupied], i * 4))];
    }

    /// <summary>Packs each value as four little-endian bytes (the inverse of
    /// <see cref="OccupiedSlots"/>).</summary>
    public static IReadOnlyList<byte> OccupiedBytesOf(IEnumerable<int> slots)
    {
        // The count is not checked: sixteen values give the 64 bytes OccupiedSlots reads, and any
        // other count gives four bytes per value.
        return [.. slots.SelectMany(BitConverter.GetBytes)];
    }

    /// <summary>The encounter spoke's per-slot data.</summary>
    public SavedSpokeSlots Slots { get; init; } = SavedSpokeSlots.Empty;

    /// <summary>The world-item list block: the purge cursor (int32 LE at bytes 0-3) followed by
    /// 512 int32 LE entries.</summary>
    public IReadOnlyList<byte> WorldItems { get; init; } = new byte[WorldItemBlockBytes];

    /// <summary>Bytes the world-item list block serializes to.</summary>
    public const int WorldItemBlockBytes = 2052;

    /// <summary>Reads the block's purge cursor and its 512 entries.</summary>
    public (int PurgeIndex, int[] Entities) WorldItemList()
    {
        // Copied once because BitConverter reads from an array.
        var bytes = WorldItems.ToArray();
        // Entry i starts at byte 4 + 4i, so entry 511 fills bytes 2048-2051. A block shorter than
        // 2052 bytes throws here.
        return (BitConverter.ToInt32(bytes, 0), [.. Enumerable.Range(0, 512).Select(i => BitConverter.ToInt32(bytes, 4 + i * 4))]);
    }

    /// <summary>Packs a purge cursor and up to 512 entries into the block; unused entries are −1.</summary>
    public static byte[] WorldItemBlock(int purgeIndex, IReadOnlyList<int> list)
    {
        var buffer = new byte[WorldItemBlockBytes];
        // The return value is ignored because the 2052-byte buffer always has room.
        BitConverter.TryWriteBytes(buffer.AsSpan(), purgeIndex);
        // List entries past 512 are dropped. A three-entry list leaves entries 3 to 511 as −1.
        for (var i = 0; i < 512; i++)
            BitConverter.TryWriteBytes(buffer.AsSpan(4 + i * 4), i < list.Count ? list[i] : -1);
        return buffer;
    }
}

/// <summary>The encounter spoke's per-slot blocks: the encounter, fauna and conjured slot lists
/// with their indices, and the conjured entries' time and turn stamps.</summary>
public sealed record SavedSpokeSlots(int EncounterIndex, IReadOnlyList<short> Encounters,
    int FaunaIndex, IReadOnlyList<short> Fauna, int ConjureIndex, IReadOnlyList<short> Conjured,
    IReadOnlyList<int> ConjureTime, IReadOnlyList<int> ConjureTurn)
{
    /// <summary>Fresh-game slots: 20 empty (−1) encounter slots, 10 empty fauna slots, and 10 empty
    /// conjured slots with zero time and turn stamps.</summary>
    public static SavedSpokeSlots Empty { get; } = new(0,
        [.. Enumerable.Repeat((short)-1, 20)],
        0, [.. Enumerable.Repeat((short)-1, 10)], 0,
        [.. Enumerable.Repeat((short)-1, 10)], new int[10], new int[10]);
}
