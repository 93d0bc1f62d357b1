using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// cExitCreature: takes a creature out of the world, and checks whether a
/// creature kind is still alive and in use.
/// </summary>
public sealed class CreatureExit
{
    private readonly CreatureTable _creatures;
    private readonly ObjectWorld _world;
    private readonly ICreatureAiSeams _seams;

    public CreatureExit(CreatureTable creatures, ObjectWorld world, ICreatureAiSeams seams)
    {
        _creatures = creatures;
        _world = world;
        _seams = seams;
    }

    /// <summary>
    /// The vanish: forgets the creature's attacks, frees its attachments,
    /// hides and unlinks its world object, clears the picked target when it
    /// was this creature, and broadcasts the removal when a controlling peer
    /// runs a multi-player world. Party slots are left alone.
    /// </summary>
    public void Vanish(
        int mon,
        uint pickedTarget,
        bool multiPlayer,
        bool controller)
    {
        // The six party slots are never removed this way.
        if (mon < 6)
        {
            return;
        }

        _seams.ForgetAttacks(mon);
        _seams.FreeAttachments(mon);
        Creature c = _creatures[mon];
        c.AnimSeq = 0;
        c.ActionAnimation = 0;
        c.AiFlags &= ~(1 << 6);         // deny-hit bit 6
        // Both Action and ActionArg are set to 13.
        c.Action = 13;
        c.ActionArg = 13;
        WorldObject t = _world.CreatureObjects[mon];
        t.Visible = 0;
        // Removal from the grid uses the current position, so it must happen before the position
        // is reset below.
        _world.Grid.Remove(t, c.Position);
        // The interior is left only when both the leaf and the interior are set.
        if (t.Leaf != -1 && t.LeafInterior != -1)
        {
            _seams.LeaveInterior(t);
        }

        if (t.TileX != -1 && t.TileZ != -1)
        {
            _seams.LeaveTile(t);
        }

        c.Position = default;
        // Bit 1 is what Exists checks, so from here on a removed creature no longer counts as
        // present.
        c.AiFlags |= 1 << 1;
        c.AiFlags &= ~(1 << 24);        // clears clickable
        // The picked target is compared as the creature's object reference value, not as a slot
        // number.
        if (pickedTarget == ObjectRef.Creature(mon).Value)
        {
            _seams.ClearPickedTarget();
        }

        if (multiPlayer && controller)
        {
            _seams.NetVanish(mon);
        }
    }

    /// <summary>
    /// Check to see if a creature of the kind is alive AND still "in use" by the game:
    /// in use, death state below 3 and its dying bit clear.
    /// </summary>
    public bool Exists(int kind) => Exists(_creatures, kind);

    /// <summary>
    /// The same scan over an arbitrary creature set.
    /// </summary>
    public static bool Exists(CreatureTable creatures, int kind)
    {
        // The scan starts after the party slots and stops at Count rather than at the full slot
        // array.
        for (int i = 6; i < creatures.Count; i++)
        {
            Creature c = creatures[i];
            if (c.InUse != 0 && c.Kind == kind && c.DeathState < 3 && (c.AiFlags & (1 << 1)) == 0)
            {
                return true;
            }
        }

        return false;
    }
}
