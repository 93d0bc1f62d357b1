/*
 * Writes back what a kill, an NPC reaction or a dismount changes: `KillBookkeeping` updates the
 * creature table, party quest flags, world states and the kill book, and passes messages, sounds
 * and model queries through the `IFightDeedSeams` interface. `MissileLauncher` turns a missile
 * event into a `MissileLaunch` and hands it to the missile flight. `PortalState` snapshots a spell
 * world's portal arrays so they can be written back later. Each type works only on the objects
 * passed to it.
 */
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// What a kill, an NPC's reaction, or a dismount writes back into the party, the NPCs and the world.
/// </summary>
public sealed class KillBookkeeping
{
    private readonly CreatureTable _table;
    private readonly ObjectWorld _world;
    private readonly Party _party;
    private readonly KillBook _book;
    private readonly WorldStates _states;
    private readonly IFightDeedSeams _seams;

    /// <summary>
    /// Capacity of a creature's NPC action queue; `NpcReacts` silently drops actions once 16 are
    /// queued.
    /// </summary>
    private const int MaxNpcActions = 16;
    /// <summary>
    /// Quest flag values: only a flag at 1 (begun) is advanced to 2 (creature killed).
    /// </summary>
    private const byte QuestBegun = 1;
    private const byte QuestCreatureKilled = 2;
    /// <summary>
    /// A mount's `Mount` slot of -1 means it has no index in the kill book's mount arrays.
    /// </summary>
    private const int NoMount = -1;
    private const int LandingKind = 238;
    /// <summary>
    /// Halves the rider's height above the mount when the rider's death state is below 3.
    /// </summary>
    private const float RiderDropShare = 0.5f;
    /// <summary>
    /// Extra landing distance added to the two model radii.
    /// </summary>
    private const double LandingMargin = 128d;
    /// <summary>
    /// The two spirit kinds bypass the quest table and set their own flags, 55 and 56.
    /// </summary>
    private const short FirstSpirit = 118;
    private const short SecondSpirit = 116;
    private const int FirstSpiritFlag = 55;
    private const int SecondSpiritFlag = 56;

    public KillBookkeeping(CreatureTable table, ObjectWorld world, Party party, KillBook book, WorldStates states, IFightDeedSeams seams)
    {
        _table = table;
        _world = world;
        _party = party;
        _book = book;
        _states = states;
        _seams = seams;
    }

    /// <summary>The quest flag and world state a quest creature's death sets, if it is one.</summary>
    private static (int Flag, int State)? QuestCreature(short kind) => kind switch
    {
        134 => (35, 968),
        139 => (43, 3016),
        149 => (40, 969),
        353 => (60, 200),
        354 => (61, 201),
        355 => (62, 202),
        356 => (63, 970),
        357 => (64, 1224),
        23 => (65, 712),
        358 => (67, 1992),
        282 => (66, 971),
        359 => (68, 2760),
        145 => (69, 3017),
        360 => (70, 3018),
        361 => (71, 2248),
        362 => (72, 3019),
        _ => null,
    };

    /// <summary>Advances the party's quests for a killed creature.</summary>
    public void QuestKill(int victim)
    {
        // Kills of the two spirit kinds set their flag to 1 for every in-use member, whatever it
        // held before. `SpiritDiesForGood` runs once per such member, so two active members
        // trigger it twice.
        short kind = _table[victim].Kind;
        if (kind == FirstSpirit || kind == SecondSpirit)
        {
            var flag = kind == FirstSpirit ? FirstSpiritFlag : SecondSpiritFlag;
            // `ToArray` copies the party, so changes made by the seam calls do not alter this
            // loop.
            foreach (var member in _world.Party.ToArray())
            {
                if (_table[member].InUse != 0)
                {
                    _party[member].QuestFlags[flag] = 1;
                    _seams.QuestFlagTold(member, flag);
                    _seams.SpiritDiesForGood(victim);
                }
            }
            return;
        }

        // A kind with no quest entry changes nothing.
        if (QuestCreature(kind) is not { } quest)
            return;

        foreach (var member in _world.Party.ToArray())
        {
            if (_table[member].InUse != 0)
            {
                var flags = _party[member].QuestFlags;
                // For kind 134 the flag is 35 and the state is 968: a member whose flag 35 is 1
                // moves to 2 and is told, while 0 or 2 stays as it is. World state 968 is set to 1
                // as soon as any in-use member exists, even if none had begun the quest.
                if (flags[quest.Flag] == QuestBegun)
                {
                    flags[quest.Flag] = QuestCreatureKilled;
                    _seams.QuestFlagTold(member, quest.Flag);
                }
                _states.All[quest.State] = 1;
            }
        }
    }

    /// <summary>Queues an action on the NPC while its queue has room.</summary>
    public void NpcReacts(int npc, int by, int act, int argument)
    {
        var creature = _table[npc];
        if (creature.NpcActionCount < MaxNpcActions)
        {
            // The three arguments are narrowed to `short`, so values outside that range wrap.
            creature.NpcActions[creature.NpcActionCount] = new NpcAction((short)by, (short)act, (short)argument);
            creature.NpcActionCount++;
        }
    }

    /// <summary>The NPC leaves every party member it was talking to or had greeted.</summary>
    public void NpcLeavesAll(int npc)
    {
        _seams.NpcMessagesDropped(npc);
        var greeted = _table[npc].NpcGreeted;
        for (var index = 0; index < _world.Party.Count; index++)
        {
            var member = _world.Party[index];
            var replying = false;
            // Only a reply that is open and comes from this NPC is closed. Goodbyes go to members
            // who were replying or who had been greeted, and `NpcGreeted` is not cleared here.
            if (_book.ReplyOpen[member] != 0 && npc == _book.ReplyFrom[member])
            {
                replying = true;
                _book.ReplyOpen[member] = 0;
            }
            if (replying || greeted[member] != 0)
                _seams.NpcSaysGoodbye(npc, member);
        }
        _seams.NpcAlone(npc);
    }

    /// <summary>Takes the rider off its mount, unless the mount is held or there is no room to land.</summary>
    public void Dismount(int rider, int mount, bool endWalk, bool forced)
    {
        var riderBody = _table[rider];
        var mountBody = _table[mount];
        var slot = mountBody.Mount;
        // A mount without a slot is reported, but the rider is still cleared further down.
        if (slot == NoMount)
        {
            _seams.RidingInconsistent(RidingFault.MountHasNoIndex);
        }
        else
        {
            // A held mount blocks the dismount unless it is forced.
            if (_book.MountHeld[slot] != 0 && !forced)
                return;

            // A mount in death state 2, or one whose type has a turning body, skips the landing
            // check.
            if (mountBody.DeathState != 2)
            {
                var type = mountBody.Type;
                if (type is null || !type.HasTurningBody)
                {
                    // For a rider at Y 100 on a mount at Y 40, the drop is 60, or 30 when the
                    // rider's death state is below 3.
                    float drop = (float)((double)riderBody.Position.Y - mountBody.Position.Y);
                    if (riderBody.DeathState < 3)
                        drop *= RiderDropShare;
                    // For radii 50 and 30 the reach is 50 + 30 + 128 = 208.
                    var reach = (float)((double)_world.CreatureObjects[mount].ModelRadius + _world.CreatureObjects[rider].ModelRadius + LandingMargin);
                    // A true result means there is no room to land, which refuses the dismount; a
                    // forced dismount carries on regardless.
                    if (_seams.SplitLanding(mount, rider, LandingKind, reach, drop) && !forced)
                    {
                        _seams.DismountRefusedSound();
                        return;
                    }
                }
            }

            // The mount link is removed only if the rider really rides this mount.
            if (riderBody.Riding == mount)
                _seams.RemoveFromMount(rider, mount);
            else
                _seams.RidingInconsistent(RidingFault.RiderNotOnMount);
        }

        // When the mount's slot reads -1 at this point, which includes the fault case, its height
        // and walk goal are reset from its model.
        if (mountBody.Mount == NoMount)
        {
            mountBody.Height = _seams.ModelHeight(mount);
            mountBody.WalkGoal = _world.CreatureObjects[mount].CollisionBase;
            _seams.MountStackTold(mount);
        }
        // The rider is always cleared: no mount, AI bit 8 off, and its height taken from its own
        // model.
        riderBody.Riding = -1;
        riderBody.AiFlags &= ~8;
        riderBody.Height = _seams.ModelHeight(rider);
        if (endWalk)
            _seams.Animations.EndWalk(rider);
        // Passes the slot read before removal, which may be -1.
        _seams.DismountTold(rider, mount, slot);
    }
}

/// <summary>Launches a creature's missile into the missile flight.</summary>
public sealed class MissileLauncher
{
    private readonly CreatureTable _table;
    private readonly MissileFlight _flight;

    /// <summary>
    /// The lift is Height × 4 × 0.2 = 0.8 × Height, so a creature of height 100 fires from 80 units
    /// above its position.
    /// </summary>
    private const float HeightFactor = 4f;
    private const float HeightShare = 0.2f;

    public MissileLauncher(CreatureTable table, MissileFlight flight)
    {
        _table = table;
        _flight = flight;
    }

    public MissileFlight Flight => _flight;

    /// <summary>Launches the missile from the held object or from the creature.</summary>
    public void Launch(int mon, in MissileEvent missile, WorldObject held)
    {
        // Builds the launch with `Arguments`, which holds no state, then queues it on the flight.
        var launch = Arguments(_table, mon, in missile, held);
        _flight.Launch(in launch);
    }

    /// <summary>The launch a missile event makes: from the held object's position, or from a point up the creature's height.</summary>
    public static MissileLaunch Arguments(CreatureTable table, int mon, in MissileEvent missile, WorldObject held)
    {
        Vec3 origin;
        if (held != null)
        {
            origin = held.Position;
        }
        else
        {
            var creature = table[mon];
            var lift = (float)(creature.Height * HeightFactor * HeightShare);
            var position = creature.Position;
            position.Y = creature.Position.Y + lift;
            origin = position;
        }

        // Copies the weapon's combat values and damage dice into the hit that is applied on
        // impact.
        var hit = new BlowLanding.MissileHit(missile.Weapon, missile.Ammunition, missile.Parry, missile.AccuracyBonus, missile.Heft,
            new Dice(missile.DiceCount, missile.DiceSides, missile.DiceBonus));
        // A held object is wrapped as the missile's body; a nonzero `Tracking` becomes true.
        return new MissileLaunch(mon, missile.Target, missile.Kind, held == null ? null : new MissileBody(held), 0, origin,
            (short)missile.Hand, missile.Speed, missile.Tracking != 0, hit);
    }
}

/// <summary>The portals' flags, bases, home returns and homes.</summary>
public sealed record PortalState(
    IReadOnlyList<int> Flag,
    IReadOnlyList<Vec3> Base,
    IReadOnlyList<int> HomeReturn,
    IReadOnlyList<Vec3> Home)
{
    /// <summary>Captures the world's portal state.</summary>
    public static PortalState Of(SpellWorld world) =>
        new([.. world.PortalFlag],
            [.. world.PortalBase],
            [.. world.PortalHomeReturn],
            [.. world.PortalHome]);

    /// <summary>Restores the portal state into the given world.</summary>
    public void ApplyTo(SpellWorld world)
    {
        // Flag and Base are copied for a fixed 16 entries, so both lists and both world arrays
        // need at least 16 entries. Home and HomeReturn are copied for `Home.Count` entries, so
        // HomeReturn must be at least that long.
        for (var index = 0; index < 16; index++)
        {
            world.PortalFlag[index] = Flag[index];
            world.PortalBase[index] = Base[index];
        }
        for (var index = 0; index < Home.Count; index++)
        {
            world.PortalHomeReturn[index] = HomeReturn[index];
            world.PortalHome[index] = Home[index];
        }
    }
}
