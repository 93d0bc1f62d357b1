using System.Collections.Generic;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// StickObjectBackOnCreature: cut-off limbs regrow. A monster's cut-off
/// limb is a pick whose kind carries the creature-grown flag (512); its
/// limb flag (32) picks the attachment place, 13, else 14. When that
/// place is empty the catalog kind is hung back on and the monster is
/// told the limb stuck.
/// </summary>
public sealed class AttachmentRegrowth
{
    private readonly IReadOnlyList<ItemKind> _items;
    private readonly IRegrowSeams _seams;

    public AttachmentRegrowth(IReadOnlyList<ItemKind> items, IRegrowSeams seams) =>
        (_items, _seams) = (items, seams);

    /// <summary>
    /// True when the limb was put back. In multiplayer only the creature's
    /// controller does it; the caller passes both conditions.
    /// </summary>
    public bool Regrow(int mon, int item, bool multiPlayer, bool controller)
    {
        // In multiplayer a creature's non-controller gets false and changes nothing.
        if (multiPlayer && !controller) return false;
        var limb = _items[item];
        // Both category 1 and the 512 flag are needed; anything else is not a regrowing limb.
        if (limb.Category != 1 || (limb.Flags & 512) == 0) return false;
        var place = (limb.Flags & 32) != 0 ? 13 : 14;
        // An occupied place is never overwritten; the limb then does not return.
        if (!_seams.PlaceEmpty(mon, place)) return false;
        _seams.Hang(mon, place, item);
        // The notice follows the hang, so the monster is only told about a limb that is already
        // on.
        _seams.TellAttached(mon, item, place);
        return true;
    }
}
