/*
 * Groups event state into one record: event code, world states, triggers, areas, specials,
 * switches, doors, lever holds, and a queue described by head and tail indices plus previous and
 * next lists.
 */
using System.Collections.Generic;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Events;

namespace QUAVIRA.Core.Composition;

public sealed record StartingEvents(
    EventCode Code,
    byte[]? WorldStates,
    EventTrigger[]? Triggers,
    BoundArea[]? BoundAreas,
    EventSpecial[]? Specials,
    EventSwitch[]? Switches,
    ObjectIds Ids,
    IReadOnlyDictionary<int, BspEntities>? Doors,
    IReadOnlyList<StartingDoor>? MovedDoors,
    IReadOnlyList<(int LeverId, float Hold)>? Holds,
    int QueueHead,
    int QueueTail,
    IReadOnlyList<short>? QueuePrevious,
    IReadOnlyList<short>? QueueNext,
    IReadOnlyList<StartingQueuedEvent>? Queue)
{
    /// <summary>
    /// Defaults to sixteen zeros unless an initializer sets it.
    /// </summary>
    public IReadOnlyList<int> Occupied { get; init; } = new int[16];

    /// <summary>
    /// Holds the default ClipHullSizes value unless an initializer sets it.
    /// </summary>
    public ClipHullSizes Hulls { get; init; }
}
