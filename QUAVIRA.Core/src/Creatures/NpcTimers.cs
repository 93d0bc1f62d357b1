namespace QUAVIRA.Core.Creatures;

using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

/// <summary>
///   The NPC timer pass of Monster::RunOut: each registered creature's busy time and every
///   member's reply wait are counted down by the elapsed milliseconds, floored at zero.
/// </summary>
public sealed class NpcTimers
{
    private CreatureTable _table;

    private ObjectWorld _world;

    public NpcTimers(CreatureTable table, ObjectWorld world)
    {
        _table = table;
        _world = world;
    }

    /// <summary>
    ///   RunOut's two loops.
    /// </summary>
    public void Run(int ms)
    {
        for (int slot = 0; slot < _table.Count; slot++)
        {
            Creature creature = _table[slot];
            // Unused slots and creatures without an Npc record are passed over.
            if (creature.InUse == 0 || creature.Npc is not { } npc)
            {
                continue;
            }

            // "with" builds a changed copy, so it has to be written back to take effect.
            creature.Npc = npc with
            {
                BusyTime = npc.BusyTime > ms ? npc.BusyTime - ms : 0
            };

            foreach (int member in _world.Party)
            {
                // Floored at zero: a wait of 30 with ms 50 becomes 0, a wait of 50 with ms 30
                // becomes 20.
                creature.NpcWait[member] = ms >= creature.NpcWait[member] ? 0 : creature.NpcWait[member] - ms;
            }
        }
    }
}
