namespace QUAVIRA.Core.Events;

/// RETURN_FROM_ENTITY_MOVEMENT's three outputs (entities.c:1123-1123).
public readonly record struct EntityMove(int Flags, float Position, bool Stopped);
