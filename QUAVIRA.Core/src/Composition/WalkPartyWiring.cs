using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>Everything the level's party and its wiring read from, gathered once for the level: the wiring builds run outside that method, so its few-ingredient builds and per-frame hooks take them here.</summary>
public sealed record PartyWiringParts(CreatureTable Table, ObjectWorld World, Pusher Pusher, Damage Damage, CharacterSheet Sheet, Party Members, WalkItemObjects ItemObjects, IReadOnlyList<ItemKind> Kinds, WalkInventory Inventory, ItemRequests Requests, Simulation Simulation, Func<int> FrameMs, int Spoke, LatchPulls Pulls, MountSeating Seating, WalkMessages Messages = null, WalkObjectMoveSeams Moves = null, List<WorldObject> PushList = null);

/// <summary>The level's once-only wiring of the party and item seams — the part of startup outside the method — each group over the few shared parts it reads, built in the original order.</summary>
/// <remarks>seam, DATAFLOW-0e49c9d1a741b004.</remarks>
public static class WalkPartyWiring
{
    // The radius around the host within which ammo is gathered.
    private const float GatherRadius = 768f;

    /// <summary>Fit each party seam open, in the original order: followed seating and the ammo gathering, told requests into the member loop, the fall damage, then the drag carriage with its letting go cleaning the dragged creature away. The mutual references meet through the already-built handles.</summary>
    /// <remarks>seam, DATAFLOW-0e49c9d1a741b004.</remarks>
    public static void Wire(WalkPartySeams party, WalkMemberSeams member, PartyWiringParts p)
    {
        // Built once for the level; Ramping is read through a lambda, so each gather sees the
        // simulation's current value, not the one at wiring time.
        var gathering = new AmmoGathering(p.World.Grid, new WalkAmmoSeams(() => p.Simulation.Ramping, p.ItemObjects, p.Kinds, p.Inventory, p.Requests));

        party.Followed = (who, host) =>
        {
            // The host following itself gathers ammo within GatherRadius of its own position; any
            // other member following a host is seated on that host's mount.
            if (who == host) gathering.Gather(host, p.Table[host].Position, GatherRadius);
            else p.Seating.Seat(host, p.Table[host].Mount);
        };
        member.UseTold = p.Requests.UseTold;
        party.Falls = new(p.Table, p.World, new WalkFallSeams(p.Damage, p.Sheet, slot => p.Members[slot], p.Spoke, p.Messages));
        // LatchLetGo reads member.LatchLetGo only when a let-go happens, so that hook can be
        // assigned after Wire; while it is null, letting go does nothing here.
        member.Drag = new LatchDragging(p.Table, p.World, p.Pusher,
                new WalkLatchSeams(p.FrameMs, () => p.Simulation.UpdateFrequency, p.Pulls,
                    p.Moves, p.PushList)
                { LatchLetGo = m => member.LatchLetGo?.Invoke(m) })
            .Drag;
    }
}
