/*
 * Immutable positional record of five integer and float values for one saved entity, compared by
 * value.
 */
namespace QUAVIRA.Content.Saves;

public sealed record SavedEntity(
    int Bsp,
    int Entity,
    float Position,
    int NavPoint,
    int NavBlocked);
