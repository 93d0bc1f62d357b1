/*
 * Immutable positional record of a saved trap prop's frame and hidden value, keyed by ObjectId and
 * compared by value.
 */
namespace QUAVIRA.Content.Saves;

public sealed record SavedTrapProp(
    int ObjectId,
    short Frame,
    int Hidden);
