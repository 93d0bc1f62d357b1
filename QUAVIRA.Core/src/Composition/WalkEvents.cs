/*
 * Connects a walking level's event machine to the rest of the game. The constructor builds the
 * event world from the level's start data, restores saved door positions and the event queue, and
 * then wires up the instruction set, event machine, checks, switch hits, prop animation and
 * sounds, crushed items and, where the level has them, obelisks. Each frame, Frame copies timing
 * and steering into the event world before the checks run. The other members answer the event
 * code's questions about party members, doors, nav points, props and switches, mostly from the
 * party, door tables and nav tables or through WalkEventDeedSeams. Instructions given to
 * Instruction are kept in NotDone rather than run here.
 */
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Encounters;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Composition;

/// <summary>Gameplay events on a walking level.</summary>
public sealed class WalkEvents : IEventSeams, IEntityPushSeams, IPartyRoster, ISwitchSeams
{
    /// <summary>
    /// Id written into player slot 0; PlayerOf looks a member's player up in this array.
    /// </summary>
    private const int LocalPlayer = 1;
    /// <summary>
    /// Mode passed to the door mover when Restore puts a door straight at its saved position.
    /// </summary>
    private const int Place = 3;
    /// <summary>
    /// Upper bound on how many queue links Restore copies.
    /// </summary>
    private const int QueueSlots = 128;
    private readonly IReadOnlyDictionary<int, BspEntities> _doors;
    private readonly NavTables _nav;
    private readonly IReadOnlyDictionary<int, IReadOnlyDictionary<int, int>> _navIds;
    private readonly CreatureDecisions _decisions;
    private readonly DoorMover _mover;
    private readonly PartyTargets _targets;
    private readonly IReadOnlyDictionary<int, StartingMember> _members;
    private readonly EventMachine _machine;
    private readonly EventChecks _checks;
    private readonly SwitchHits _switches;
    private readonly WalkWorld _walk;
    private readonly WalkEventDeedSeams _deedSeams;
    private readonly EntitySounds _entitySounds;
    /// <summary>
    /// Crush settings passed unchanged to CrushedItems by CrushProps.
    /// </summary>
    private const int CrushedKind = 118;
    private const int CrushedState = 89;
    private const int CrushBound = 23;
    /// <summary>
    /// Called on every crush, so the current push list is used rather than one taken at
    /// construction.
    /// </summary>
    private readonly Func<List<WorldObject>> _pushList;
    private readonly Party _party;
    private readonly CrushedItems _crush;

    private WalkInventory Inventory => _walk.Inventory;

    public EventWorld World { get; }
    public IReadOnlyDictionary<int, BspEntities> Doors => _doors;
    public EventInstructions Instructions { get; }
    public EventDeedState DeedState { get; }
    public IReadOnlyList<int> Slots => World.Party;

    // Not-done entries are recorded so the gameplay layer can settle them.
    public List<EventInstruction> NotDone { get; } = [];

    public IReadOnlyList<int> MarchPlaces { get; init; } = Array.Empty<int>();

    public WalkEvents(StartingEvents start, StartingGame game, GameState state, NavTables nav,
        CreatureDecisions decisions, ClipHullSizes hulls, IBspTranslationSeams translation,
        WalkWorld walk, EventDeedState deedState, LevelObjects objects,
        WalkEventDeedSeams deedSeams, Func<List<WorldObject>> pushList)
    {
        _pushList = pushList;
        var creatures = state.Creatures;
        var objectWorld = state.World;
        var party = state.Party;
        var random = state.Random;
        _party = party;
        _walk = walk;
        _deedSeams = deedSeams;
        _doors = start.Doors;
        _nav = nav;
        // Nav ids for each interior bsp, taken from the game's area nav; without it the map is
        // empty and NavPointIndex returns 0 for every lookup.
        _navIds = game.Nav is { } areaNav
            ? areaNav.Interiors.ToDictionary(i => i.Key, i => (IReadOnlyDictionary<int, int>)i.Value.Ids)
            : new Dictionary<int, IReadOnlyDictionary<int, int>>();
        _decisions = decisions;
        // Keyed by slot; a repeated slot in game.Members makes ToDictionary throw.
        _members = game.Members.ToDictionary(m => m.Slot);
        // The door mover and party targets both receive this object, so its members serve their
        // lookups.
        _mover = new DoorMover(TrigTables.Game, hulls, this);
        _targets = new PartyTargets(creatures, this, random);
        World = new EventWorld(start.Code, new WorldStates(start.WorldStates, game.Spoke),
            creatures, objectWorld, start.Ids, this)
        {
            Triggers = start.Triggers,
            BoundAreas = start.BoundAreas,
            Specials = start.Specials,
            Switches = start.Switches,
            Party = game.PartySlots.ToArray(),
            Steered = game.Steered,
            CameraMan = game.CameraMan,
        };
        // Player slot 0 is the local player, steered as the game says; Frame refreshes the steered
        // flag each frame.
        World.PlayerIds[0] = LocalPlayer;
        World.PlayerSteered[0] = game.Steered;
        foreach (var (creature, radius) in start.Holds)
        {
            // Holds are appended in start order; Count is advanced only after both the creature
            // and its radius are stored at the same index.
            World.Holds.Creatures[World.Holds.Count] = creature;
            World.Holds.Radii[World.Holds.Count++] = radius;
        }
        // Restore moves doors, marks nav points and fills World's queue, so it runs only after
        // World, _doors, _nav and the door mover exist.
        Restore(start);
        // Binding the event world here lets WalkEventDeedSeams.Rotate read frame timing; before
        // this, Rotate throws.
        deedSeams.Events = World;
        DeedState = deedState;
        Instructions = new EventInstructions(World, deedState, party, objects, Inventory.Kinds,
            random, deedSeams, translation);
        _machine = new EventMachine(World, new BspTranslation(World, translation), Instructions);
        _checks = new EventChecks(World, _machine, new EventQueueRunner(World, _machine));
        _switches = new SwitchHits(World, _machine, party, Inventory.Kinds, this);
        var obelisks = new WalkObeliskSeams(
            () => _doors.Count == 0 ? 0 : _doors.Keys.Max() + 1,
            BspLoaded, deedSeams.BspOrigin, () => deedSeams.WalkEffects);
        Props = new PropAnimation(World, deedState, deedSeams, obelisks);
        // Sounds and the sound-off flag are read through delegates, so each use sees their current
        // values.
        var sounds = new WalkEntitySoundSeams(() => deedSeams.Sounds, EntityPlace, () => walk.SoundOff);
        PropSounds = new PropSounds(World, deedState, sounds);
        _entitySounds = new EntitySounds(World, game.EventSounds, sounds);
        _crush = new CrushedItems(World, objects, deedSeams);
        // Levels without obelisks have none to animate.
        if (game.Obelisks is { } obelisk)
        {
            ObeliskLevel = new Obelisks(World, deedState, objects, obelisks, obelisk);
            // Init runs once, right after the obelisks are built.
            ObeliskLevel.Init();
        }
    }

    public PropAnimation Props { get; }
    public PropSounds PropSounds { get; }
    public void StartPropSounds(IReadOnlyDictionary<int, WorldObject> objects,
        IReadOnlyDictionary<int, StartingProp> records)
    {
        // Slots are visited in ascending order; only records with both a positive sound and a
        // positive radius get a prop sound.
        foreach (var slot in objects.Keys.Order())
        {
            if (records.TryGetValue(slot, out var prop) && prop.Sound > 0 && prop.SoundRadius > 0)
            {
                PropSounds.Set(slot, prop.Sound, prop.SoundRadius);
            }
        }
    }
    public Obelisks? ObeliskLevel { get; }

    public IReadOnlyList<EntityRecord> EntityRecords()
    {
        // Builds a new writer over the nav tables on each call, lets SegmentEntities write the
        // event world's entities into it and returns the collected records.
        var writer = new EntityWriter(_nav);
        new SegmentEntities(World, writer).Write();
        return writer.Records;
    }

    public void Frame(int frameMs, int updateRate, uint timeOfDay)
    {
        // Timing, time of day and steering are stored before the checks run, so the event code
        // sees this frame's values.
        World.FrameMs = frameMs;
        World.UpdateRate = updateRate;
        World.TimeOfDay = timeOfDay;
        World.PlayerSteered[0] = World.Steered;
        _checks.Frame();
    }

    public void MemberMoved(int member)
    {
        // Holds are checked in single player, and in multiplayer only on the controlling side.
        if (!World.MultiPlayer || World.Controller)
        {
            World.Holds.Check(World, member);
        }
    }

    private void Restore(StartingEvents start)
    {
        foreach (var door in start.MovedDoors)
        {
            if (_doors.TryGetValue(door.Bsp, out var entities))
            {
                _mover.Move(entities, door.Entity, door.Position, 1, Place);
                // Nav state 0 clears the blocked flag and 1 sets it; any other state, or a nav
                // point of 0 or below, leaves the nav point alone.
                if (door.NavPoint > 0 && door.NavState is 0 or 1)
                {
                    MarkNavPoint(door.Bsp, door.NavPoint, door.NavState == 1);
                }
            }
        }
        var queue = World.Queue;
        queue.Head = start.QueueHead;
        queue.Tail = start.QueueTail;
        // Copies links up to the smaller of QueueSlots and the saved Next list's length.
        for (int i = 0; i < QueueSlots && i < start.QueueNext.Count; i++)
        {
            queue.Next[i] = start.QueueNext[i];
            queue.Previous[i] = start.QueuePrevious[i];
        }
        foreach (var saved in start.Queue)
        {
            // Each saved event overwrites the queue entry at its slot; Data is taken from the
            // event's trigger, not from the save.
            var queued = queue.Events[saved.Slot];
            queued.Code = saved.Code;
            queued.Timer = saved.Timer;
            queued.Active = saved.Active;
            queued.TimerStarted = saved.TimerStarted;
            queued.Who = saved.Who;
            queued.Data = World.Triggers[saved.Trigger].Data;
        }
    }

    public void HitTheSwitch(int member, uint target, int slot, int power) => _switches.Hit(member, target, slot, power);
    public bool KeyFits(int member, int key, int slot) => Inventory.Keys.KeyFits(member, key, slot);
    public void SetItemStats(int member, int slot, int enchantment, int a, int b, int c, int d, int e, int f)
        => Inventory.SetItemStats(member, slot, enchantment, a, b, c, d, e, f);

    public int Gender(int member)
    {
        var character = _party[member];
        // Empty party slots read as gender 0.
        if (character is null)
        {
            return 0;
        }
        return character.Sex;
    }
    public byte QuestFlag(int member, int flag)
    {
        // Empty party slots read flag value 0; SetQuestFlag likewise ignores them.
        var character = _party[member];
        if (character is null)
        {
            return 0;
        }
        return character.QuestFlags[flag];
    }
    public void SetQuestFlag(int member, int flag, byte value)
    {
        var character = _party[member];
        if (character is not null)
        {
            character.QuestFlags[flag] = value;
        }
    }
    public void TellQuestFlag(int member, int flag) { }
    public void TellSlotEmptied(int member, int slot) { }
    public void GiveItem(int member, int item) { }
    public void TellPolygons(int objectSlot, int group, int hide) { }

    public void Sound(int sound, int kind, int who, Vec3 place) => _deedSeams.SoundAt(sound, kind, who, place);
    public Vec3 EntityPlace(int bsp, int entity)
    {
        // Bsps without door entities give the zero vector.
        if (!_doors.TryGetValue(bsp, out var entities))
        {
            return default;
        }
        return EntityPlaces.WorldPosition(entities, entity);
    }
    public float ModelHeight(int objectSlot) =>
        _walk.World.TerrainObjects.GetValueOrDefault(objectSlot)?.ModelLift ?? 0f;
    public (string Name, short Sound) Prop(int objectSlot)
    {
        // Unknown props give an empty name and sound 0.
        if (!_walk.PropKinds.TryGetValue(objectSlot, out var prop))
        {
            return ("", 0);
        }
        return (prop.Name, prop.Sound);
    }
    public string EntityName(int packed) => "";
    public void Talk(int member, int message, string text) { }
    public EntityMove MoveEntity(int bsp, int entity, float step, int hull, int mode)
        => _mover.Move(_doors[bsp], entity, step, hull, mode);
    public bool BspLoaded(int bsp) => _doors.ContainsKey(bsp);
    public int NavPointIndex(int bsp, int id)
    {
        // Unknown bsps or ids give index 0.
        if (!_navIds.TryGetValue(bsp, out var ids) || !ids.TryGetValue(id, out var index))
        {
            return 0;
        }
        return index;
    }
    public void MarkNavPoint(int bsp, int index, bool blocked)
    {
        // Bsps without a table, and indexes at or past the table's count, are ignored.
        if (_nav.Areas.TryGetValue(bsp, out var table) && index < table.Count)
        {
            var node = table.Nodes[index];
            // Only the Blocked bit is set or cleared; the other flags are kept.
            node.Flags = blocked ? node.Flags | NavFlags.Blocked : node.Flags & ~NavFlags.Blocked;
        }
    }
    public int FindATarget(int fallback) => _targets.FindATarget(fallback);
    public void SetTarget(int creature, int target, int flag) => _decisions.SetTarget(creature, target, flag);
    public int PlayerOf(int member)
    {
        // Members without start data use player 0; the result is that player's position in
        // PlayerIds, or -1 when it is not there.
        var player = _members.TryGetValue(member, out var starting) ? starting.Player : 0;
        return Array.IndexOf(World.PlayerIds, player);
    }
    public int MemberHasItem(int member, int item) => Inventory.Find(member, item);
    public int LifeState(int slot)
    {
        // Death state comes from start data; unknown slots read 0.
        if (!_members.TryGetValue(slot, out var starting))
        {
            return 0;
        }
        return starting.DeathState;
    }
    public int MarchOrder(int slot)
    {
        // Slots outside MarchPlaces give place 0.
        if (slot < 0 || slot >= MarchPlaces.Count)
        {
            return 0;
        }
        return MarchPlaces[slot];
    }

    /// <summary>
    /// With no pusher attached, every push comes back clear.
    /// </summary>
    public PushOutcome Push(EntityPush push) => Pusher?.Push(push) ?? PushOutcome.Clear;
    public IEntityPushSeams? Pusher { get; set; }

    void IEventSeams.PropSounds(int listener) => PropSounds.Frame(listener);
    public void PropAnimation() => Props.Frame();
    public void Obelisks() => ObeliskLevel?.Handle();
    public void EntitySound(int bsp, int entity, int sound, int mode, int slot)
        => _entitySounds.Run(bsp, entity, sound, mode, slot);
    public void TellEntityMove(int bsp, int entity, float position, int navPoint, int blocked) { }
    public void CrushProps() => _crush.Crush(CrushedKind, CrushedState, CrushBound, _pushList());
    public void AnimateSwitchProp(int objectSlot, int backward)
        => _walk.Items.PlayPropAnimation(objectSlot, (short)backward);
    public bool SwitchPropAnimationLoaded(int objectSlot) =>
        World.Objects.TerrainObjects.GetValueOrDefault(objectSlot)?.Animations?.IsLoaded(1) ?? false;
    public void ShowSwitchPropEnd(int objectSlot, int sequence)
    {
        // Sets the prop to the last frame of the given sequence; a missing prop or animation set
        // leaves it unchanged.
        if (World.Objects.TerrainObjects.GetValueOrDefault(objectSlot) is { } prop
            && prop.Animations is { } animations)
        {
            prop.Frame = animations.Sequences[sequence].Last;
        }
    }
    public void HidePolygons(int objectSlot, int group, int hide) =>
        World.Objects.TerrainObjects.GetValueOrDefault(objectSlot)?.SetPolygonGroup(group, (byte)hide);
    public bool Instruction(EventInstruction instruction)
    {
        // Returns false after keeping the instruction, so it is reported as not done here.
        NotDone.Add(instruction);
        return false;
    }

    /// <summary>
    /// Collects entity records for EntityRecords and answers blocked-nav queries from the same
    /// tables MarkNavPoint edits.
    /// </summary>
    private sealed class EntityWriter : ISegmentEntitySeams
    {
        private readonly NavTables _nav;

        public EntityWriter(NavTables nav)
        {
            _nav = nav;
        }

        public List<EntityRecord> Records { get; } = [];

        /// <summary>
        /// A nav point counts as blocked only when its table exists, the index is below the count
        /// and the Blocked bit is set.
        /// </summary>
        public bool NavPointBlocked(int bsp, int index) =>
            _nav.Areas.TryGetValue(bsp, out var table) && index < table.Count
            && (table.Nodes[index].Flags & NavFlags.Blocked) != 0;

        public void WriteEntity(EntityRecord record) => Records.Add(record);
    }
}
