/*
 * Immutable positional record of a saved switch prop; equality compares the Hidden list by
 * reference, not by its bytes.
 */
using System.Collections.Generic;

namespace QUAVIRA.Content.Saves;

public sealed record SavedSwitchProp(
    int ObjectId,
    short HidesPolygons,
    short Frame,
    IReadOnlyList<byte> Hidden);
