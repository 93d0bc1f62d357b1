namespace QUAVIRA.Core.Events;

/// <summary>An entity's record: its BSP, entity, position, nav point and blocked flag.</summary>
public readonly record struct EntityRecord(int Bsp, int Entity, float Position, int NavPoint, int Blocked);
