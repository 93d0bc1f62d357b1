using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The party deed that carries a spell, and its giving.
/// </summary>
public sealed class SpellOrder(PartyMotion motion, CreatureTable creatures)
{
    /// <summary>
    /// The deed that carries a spell.
    /// </summary>
    public const short DeedSpell = 16;

    /// <summary>
    /// Gives a member the spell deed: the member's panel is marked for redraw, the deed with its
    /// target, spell and flags is queued, and the member's target is set.
    /// </summary>
    public void Give(int member, int target, int spell, byte flags)
    {
        motion.PanelDirty[member] = true;

        // Target and spell are narrowed to short and must fit in its range to arrive unchanged.
        motion.ActionQueue[member] = new QueuedDeed(DeedSpell, (short)target, (short)spell, flags);

        creatures[member].Target = target;
    }
}
