/*
 * Holds the shared state of one running event file. The compiled code, world states, creature and
 * object tables, id mapping and outward seams come in through the constructor. Next to them sit
 * the trigger, bound-area, special and switch arrays, the hold list and the per-member pool and
 * fire counters. Classes such as Hazards, HoldTriggers and LinkStates read and write these members
 * directly, and this class adds no behaviour of its own.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

/// One running instance of an event file (scenarios.c).
public sealed class EventWorld
{
    public EventWorld(EventCode code, WorldStates states,
                      CreatureTable creatures, ObjectWorld objects,
                      ObjectIds ids, IEventSeams seams)
    {
        Code = code;
        States = states;
        Creatures = creatures;
        Objects = objects;
        Ids = ids;
        Seams = seams;

        // Each of the four table arrays starts with one default entry at index 0.
        // LinkStates.SetOpposed walks Triggers from index 1, so it never visits that first entry.
        Triggers = new EventTrigger[1];
        Triggers[0] = new EventTrigger();

        BoundAreas = new BoundArea[1];
        BoundAreas[0] = new BoundArea();

        Specials = new EventSpecial[1];
        Specials[0] = new EventSpecial();

        Switches = new EventSwitch[1];
        Switches[0] = new EventSwitch();
    }

    public EventCode Code { get; }

    public WorldStates States { get; }

    public CreatureTable Creatures { get; }

    public ObjectWorld Objects { get; }

    public ObjectIds Ids { get; }

    public IEventSeams Seams { get; }

    public EventTrigger[] Triggers { get; set; }

    public BoundArea[] BoundAreas { get; set; }

    public EventSpecial[] Specials { get; set; }

    public EventSwitch[] Switches { get; set; }

    public EventQueue Queue { get; } = new();

    public HoldTriggers Holds { get; } = new();

    public int[] Party { get; set; } = [];

    public int Steered { get; set; }

    /// <summary>
    /// Each of these per-member arrays has six entries, one per player slot. Hazards rejects any
    /// slot outside 0..5 before indexing them.
    /// </summary>
    public int[] PlayerIds { get; } = new int[6];

    public int[] PlayerSteered { get; } = new int[6];

    public int[] PoolFlag { get; } = new int[6];

    /// <summary>
    /// Holds the milliseconds left before a pool acts on that member again. Hazards subtracts
    /// FrameMs on each call.
    /// </summary>
    public int[] PoolTime { get; } = new int[6];

    public int[] FireFlag { get; } = new int[6];

    public int[] FireTime { get; } = new int[6];

    /// <summary>
    /// Hazards sets this to 1 the first time a fire-protected member is blocked, so the protection
    /// line prints only while it is 0.
    /// </summary>
    public int LavaProtection { get; set; }

    public bool MultiPlayer { get; set; }

    public bool Controller { get; set; }

    public int FrameMs { get; set; }

    public int UpdateRate { get; set; } = 50;

    public uint TimeOfDay { get; set; }

    public int CameraMan { get; set; }

    public int[] InsideBound { get; } = new int[200];

    public int InsideBoundCount { get; set; }
}
