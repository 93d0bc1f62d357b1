using System;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// ClearCreature: delete the hold triggers, drop the NPC record and the
/// mind, clear the attack queue, take the object out of the world and free
/// it, then clear the controlled-creature record (InUse, template flag,
/// type) and the target if it was this creature.
/// </summary>
public sealed class CreatureClearing
{
    private readonly CreatureTable _table;
    private readonly ICreatureClearSeams _seams;

    public CreatureClearing(CreatureTable table, ICreatureClearSeams seams) =>
        (_table, _seams) = (table, seams);

    public void Clear(int mon)
    {
        // Hold triggers go first, before any part of the record is touched.
        _seams.DeleteHoldTriggers(mon);
        var c = _table[mon];

        // The NPC record and the mind go: NPC hours off, the record null, the
        // mind pointer null. Creatures that never had either leave these
        // untouched.
        if (c.Npc != null || c.Mind != null)
        {
            _seams.NpcDone(mon);
            c.Npc = null;
            c.Mind = null;
            // Removes every entry for this creature, duplicates included.
            _seams.ActiveNpcs.RemoveAll(npc => npc == mon);
        }
        // Done for every creature, NPC or not.
        _seams.ClearAttackQueue(mon);

        var body = _seams.ObjectOf(mon);
        if (body != null)
        {
            // Uses the record's position, read before the record is cleared below.
            Detach(_seams, mon, body, c.Position);
            // Freed only after it is out of the object list and the registry.
            _seams.FreeObject(mon);
        }
        // Cleared even when there was no body object.
        c.InUse = 0;
        c.HasTemplate = false;
        c.Type = null;
        // The target is cleared only when it refers to this creature's object.
        if (_seams.Target == ObjectRef.Creature(mon).Value)
        {
            _seams.ClearTarget();
        }
    }

    /// <summary>
    /// RemoveModelFromWorld: attachments freed, the object removed from
    /// its level's list, the central registry unlinked.
    /// </summary>
    public static void Detach(
        ICreatureClearSeams seams, int mon, WorldObject body, Vec3 place)
    {
        seams.FreeAttachments(mon);
        seams.RemoveFromObjectList(body, place);
        seams.RemoveFromRegistry(body);
    }
}
