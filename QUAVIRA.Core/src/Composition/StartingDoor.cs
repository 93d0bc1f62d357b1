using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Composition;

/// <summary>One queued scripted event: its slot, code, timer state, source and trigger.</summary>
public readonly record struct StartingQueuedEvent(int Slot, int Code, int Timer, bool Active,
    bool TimerStarted, short Who, int Trigger);

/// <summary>A registered live door: Bsp/Entity is the door entity's source; Position is the
/// progress it is set to when toggled open.</summary>
public readonly record struct StartingDoor(int Bsp, int Entity, float Position, int NavPoint, int NavState);

/// <summary>The starting navigation: terrain nav points, indoor navigation by index, and the links.</summary>
public sealed record StartingNav(
    IReadOnlyList<StartingNavPoint> Terrain, IReadOnlyDictionary<int, StartingInteriorNav> Interiors, NavLinks Links);
