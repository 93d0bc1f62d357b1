/*
 * Carries out what event deeds and item events ask of the world on a walking level by passing each
 * call to the walk world's parts: placing items and changing inventory, fight damage and specials,
 * spell effects, encounters, turning and moving creatures, the object grid and terrain registry,
 * sounds, effects and messages. Most members are one-line forwards. The ones with logic handle
 * empty party slots, unknown object slots and out-of-range nav indexes by returning a neutral
 * value or doing nothing. Rotate reads frame time, update rate and steering from the Events
 * property, so Events must be set first; WalkEvents sets it while it is being constructed.
 */
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Encounters;

namespace QUAVIRA.Core.Composition;

/// <summary>The deed and item-event seams' outside world on a walking level - items put in the world and on the party, hurts, cures and mana, monsters generated, tracked and spawned, creatures moved and turned, object-space tests, terrain objects read and moved in the grid, props twiddled, sounds and effects started and messages told.</summary>
public sealed class WalkEventDeedSeams : IEventDeedSeams
{
    /// <summary>
    /// Passed wherever a hurt or effect has no attacking creature; NavPointPlace also treats this
    /// same -1 as the bsp number that picks the terrain nav table.
    /// </summary>
    private const int NoAttacker = -1;
    private readonly WalkLevel _level;
    private readonly NavTables _nav;
    private readonly ObjectWorld _world;
    private readonly CreatureTable _table;
    private readonly Party _party;
    private readonly TerrainRegistry _registry;
    private readonly WorldMover _mover;
    private readonly CreatureTurning _turning;
    private readonly WalkWorld _walk;
    private readonly Func<PhysicsFrame> _physics;
    private readonly WalkObjectSpaceSeams _space;
    /// <summary>
    /// Charge count handed to every item change made by ChangeItem.
    /// </summary>
    private const int ChargesGiven = 1;

    public WalkEventDeedSeams(WalkLevel level, NavTables nav, ObjectWorld world, CreatureTable table,
        Party party, TerrainRegistry registry, WorldMover mover, CreatureTurning turning, WalkWorld walk,
        Func<PhysicsFrame> physics, WorldSounds sounds)
    {
        _level = level;
        // ObjectSpaceOk runs its tests through this, built on the level with the InPlay setting.
        _space = new WalkObjectSpaceSeams(level, WalkObjectSpaceSeams.InPlay);
        Sounds = sounds;
        _nav = nav;
        _world = world;
        _table = table;
        _party = party;
        _registry = registry;
        _mover = mover;
        _turning = turning;
        _walk = walk;
        _physics = physics;
    }

    public EventWorld? Events { get; set; }
    public Vec3 BspOrigin(int bsp) => _level.Area(bsp).Offset;
    public ILevelAreas Areas => _level;
    public Vec3 NavPointPlace(int bsp, int index)
    {
        // A bsp of -1 reads the terrain nav table; any other bsp reads that area's table, which is
        // null when the area has none.
        var table = bsp == NoAttacker ? _nav.Terrain : _nav.Areas.GetValueOrDefault(bsp);
        // The unsigned cast puts a negative index through the same range check as one past the
        // end, so both give the zero vector; e.g. index -1 becomes 4294967295, which is never
        // below Count.
        return table is null || (uint)index >= (uint)table.Count ? default : table.Nodes[index].Position;
    }
    public IGround Ground => _mover;

    public bool ObjectSpaceOk(Vec3 at, float radius, int bsp)
        => ObjectSpace.IsFree(at, radius, bsp, _world.Grid, _table, _space);

    /// <summary>
    /// Passes null for the last argument and returns whatever the item world's Put returns.
    /// </summary>
    public int PutItem(int kind, Vec3 at, float lift, int radius, int mode) =>
        _walk.Items.World.Put(kind, at, lift, radius, mode, null);

    public int MemberWears(int member, int kind)
    {
        var occupant = _party[member];
        // -1 stands for an empty party slot; otherwise the worn-item search result is returned
        // unchanged.
        return occupant is null ? -1 : Inventory.FindWorn(occupant, kind);
    }
    public void RemoveItem(int member, int slot) => _walk.Inventory.Inventory.Remove(member, slot);
    public void ChangeItem(int member, int slot, int kind)
    {
        var worn = _party[member];
        // Skips empty members and slot -1, so a failed MemberWears result passed straight in
        // changes nothing; the old item id is read from the slot before the change.
        if (worn is not null && slot != -1)
        {
            _walk.ItemChanges.Change(member, slot, worn.Items[slot].Id, kind, ChargesGiven);
        }
    }
    public ITraitQueries Traits => _walk.Deeds.Sheet;
    public void GiveTrait(int member, int trait)
    {
        var holder = _party[member];
        if (holder is not null)
        {
            PartyTraits.Give(holder, trait);
        }
    }

    public EventHurt Hurt(int victim, int amount, int sound, int kind)
    {
        var damage = _walk.Fight.Damage;
        // The hurt has no attacker, and a non-zero result counts as a landed blow; MadeLine is
        // read right after, so it describes this hurt.
        var blow = damage.Hurt(victim, amount, NoAttacker, sound, kind);
        return new EventHurt(blow != 0, damage.MadeLine);
    }

    internal WalkEffects WalkEffects => _walk.Effects;

    /// <summary>
    /// The victim is passed as both the poisoner and the poisoned.
    /// </summary>
    public bool Poison(int victim, int power, int unit) => _walk.Fight.Specials.Poison(victim, victim, power, unit);
    public void Cure(int creature, int cure) => Helpers.Cure(creature, cure);
    /// <summary>
    /// Mana is restored through the spell effects' mana-food routine with a fixed 0 argument.
    /// </summary>
    public void RestoreMana(int creature) => Helpers.ManaFood(creature, 0);

    private SpellEffects Helpers => _walk.Deeds.Effects;

    /// <summary>
    /// The three values become one Dice, rolled by the fight damage roller.
    /// </summary>
    public int DiceRoll(int a, int b, int c) => _walk.Fight.Damage.Roll(new Dice(a, b, c));
    public IItemSpellIndex ItemSpells => _walk.Deeds.Spells;
    public int GenerateEncounter(int target, Vec3 at, int group, int a, int b)
    {
        // Generates a preset encounter using the walk world's current encounter facts; the
        // position goes by ref, but any change Generate makes to it stays local, and the method
        // returns 0 every time.
        _walk.Encounters.Generate(target, ref at, preset: true, group, a, b, _walk.EncounterFacts());
        return 0;
    }
    public void TrackTheMonsters(int encounter) => _walk.Encounters.Track();
    public void SpawnMonster(int target, Vec3 at, Vec3 angles, int type, float a, int b)
        => _walk.Encounters.Spawn(target, at, angles, type, a, b);
    public void Rotate(int creature, int heading)
    {
        // Turning needs the frame length, update rate and steered flag from the event state, so
        // this throws until Events is bound.
        var env = Events ?? throw new InvalidOperationException("the event state is not bound");
        _turning.Rotate(creature, heading, env.FrameMs, env.UpdateRate, env.Steered);
    }
    public void WorldMove(int creature, Vec3 from, float reach, byte mode)
    {
        // Builds a move request for the creature's world object and resolves it against a fresh
        // physics frame from the supplied factory.
        _mover.Move(new MoveRequest
        {
            Object = _world.CreatureObjects[creature],
            OldPosition = from,
            Radius = reach,
            Mode = mode,
        }, _physics());
    }
    /// <summary>
    /// Hands the mover's current push list to the object extensions when they are set.
    /// </summary>
    public void AfterPush(bool tell) => Extensions?.Pushed(_mover.PushList);
    public WalkObjectExtensions? Extensions { get; set; }
    public void MarkMount(int mount) => _walk.Mounts.Records[mount].FollowTurns = 1;
    public void CartSound(int creature, int sound) => _walk.MoveSound.Cart(creature, sound);

    /// <summary>
    /// Unknown slots count as having 0 polygon groups.
    /// </summary>
    public int PolygonGroups(int objectSlot) =>
        _world.TerrainObjects.GetValueOrDefault(objectSlot)?.PolygonGroups.Length ?? 0;
    public void TellPolygons(int objectSlot, int group, int hide) { }
    public void ObjectLeavesGrid(int objectSlot)
    {
        // This and ObjectEntersGrid both key the grid by the object's Position at call time, so
        // leaving must happen before the position changes and entering after it; unknown slots are
        // ignored.
        if (_world.TerrainObjects.GetValueOrDefault(objectSlot) is { } wo)
        {
            _world.Grid.Remove(wo, wo.Position);
        }
    }
    public void ObjectEntersGrid(int objectSlot)
    {
        if (_world.TerrainObjects.GetValueOrDefault(objectSlot) is { } wo)
        {
            _world.Grid.Add(wo, wo.Position);
        }
    }
    public void PlaceCollisionBase(int objectSlot)
        => _world.TerrainObjects.GetValueOrDefault(objectSlot)?.SetCollisionBase(_world.TerrainObjects[objectSlot].Position);
    public void RegisterOnTerrain(int objectSlot)
    {
        // Moves the object in the terrain registry to its current position; unknown slots are
        // ignored.
        if (_world.TerrainObjects.GetValueOrDefault(objectSlot) is { } wo)
        {
            _registry.Move(wo, wo.Position);
        }
    }
    public void UpdateMatrix(int objectSlot) { }
    public void TellMoved(IReadOnlyList<int> objectSlots) { }
    public void RemoveObject(int objectSlot) => _walk.ItemObjects.Remove(objectSlot);
    /// <summary>
    /// The twiddle is dropped when no handler is attached.
    /// </summary>
    public void TwiddleProp(int objectSlot, int a, int b) => Twiddled?.Invoke(objectSlot, a, b);
    public Action<int, int, int>? Twiddled { get; set; }

    /// <summary>
    /// Searches prop kinds by record number rather than by key and returns the first match's sound,
    /// or 0 when none matches.
    /// </summary>
    public int PropSound(int prop) => _walk.PropKinds.Values.FirstOrDefault(p => p.Record == prop)?.Sound ?? 0;
    public WorldSounds Sounds { get; }
    public void Sound(int sound) => Sounds.Play(sound);
    public void SoundAt(int sound, int kind, int who, Vec3? at) =>
        Sounds.Play(sound, (SoundPlace)(byte)kind, who, at ?? default);
    public void StartEffect(int effect, Vec3 from, Mat3 facing, Vec3 to, int who, int spellRow, int flag)
        => _walk.Effects.Making.Tell(effect, from, facing, to, NoAttacker, who, spellRow, (short)flag);

    public void Line(EventLine line, int member, int value)
    {
        var messages = _walk.Messages;
        // Event lines are dropped when the walk has no message system.
        if (messages is not null)
        {
            messages.Send(messages.Say.Event(line, member, value));
        }
    }
    public void ShowText(int message) => _walk.Messages?.TextLine(message);
    public void TextMessage(int player, int message, int colour) => _walk.Messages?.TextMessage(message);
    public void TellMember(int member, int what) { }
    public void TellQuestFlag(int member, int flag) { }
}
