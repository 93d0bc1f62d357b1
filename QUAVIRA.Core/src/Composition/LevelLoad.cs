/*
 * Builds a level's party, creatures and objects from a StartingGame snapshot. All draws come from
 * the game's shared random stream. Run fixes the order of those draws: party timers, foliage, prop
 * textures, then the texture draws inside each creature's MakeBody. Moving or skipping a step
 * shifts every draw after it. During play, MakeCreature and EnterTheListsCreatures go through
 * CreatureEntrance. Its EntranceSeams adapter calls back into MakeBody and FileBody, so creatures
 * added in play are built the same way as those placed at load. PlaceObject grounds and files
 * props and items added during play.
 */
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.World;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Events;

namespace QUAVIRA.Core.Composition;

/// The level's items, props and creatures coming to life - the party's things, then the level's, then its populace.
public sealed unsafe class LevelLoad
{
    /// <summary>
    /// The appearance helper and the world, motion and random references come from the GameState.
    /// The voice, template and made-creature collections start empty.
    /// </summary>
    public LevelLoad(StartingGame start, GameState state, TerrainRegistry registry, WorldMover mover,
        WalkLevel level, IAnimationSets animations, WalkItemObjects objects,
        CreatureAttachments attachments, CreatureEntry entry, CreatureDecisions decisions, bool ownsTheWorld)
    {
        _start = start;
        _registry = registry;
        _mover = mover;
        _level = level;
        _animations = animations;
        _objects = objects;
        _attachments = attachments;
        _entry = entry;
        _decisions = decisions;
        _ownsTheWorld = ownsTheWorld;

        _roster = state.Creatures;
        _appearance = new(state.Creatures, new WalkAppearanceSeams(state.Creatures));
        _world = state.World;
        _motion = state.Motion;
        _random = state.Random;
        _voices = [];
        _templates = [];
        PropPhases = new PropTexturePhases();
        _made = [];
    }

    /// <summary>
    /// Returns null for a slot that MakeBody has never filled.
    /// </summary>
    public CreatureTemplate? TemplateOf(int slot) => _templates.GetValueOrDefault(slot);

    /// Runs the whole load on the game's own random stream and returns the foliage stencils it drew.
    public IReadOnlyList<int> Run(TurnOrder order, int steered, IReadOnlyList<ItemKind> items)
    {
        // Throws when the generator's seed differs from the start's seed; the message treats a
        // mismatch as draws made before the load.
        if (_random.Seed != _start.RandomSeed)
        {
            throw new InvalidOperationException("the level load's draws must be the game's first: the generator was drawn before the load");
        }

        // PartyTimers makes six draws before the foliage draws. A load arriving from another
        // segment skips them, and every later draw shifts.
        PlaceTheParty(order, steered, _entry);
        if (!_start.FromOtherSegment)
        {
            PartyTimers();
        }
        var foliage = LevelLoadDraws.Foliage(_start.Foliage, _random);
        PropPhases.Drawn(LevelLoadDraws.PropTextures(_start.PropTextureFrames, _random));
        PlaceTheCreatures(_entry);
        // The reset in EndRamping runs only for a fresh start with no FreshEntries list.
        if (!_start.RestoredFromSave && _start.FreshEntries == null)
        {
            EndRamping();
        }
        // Reach is set last, after the party and the level's creatures are in the roster.
        ArmTheBodies(items);
        return foliage;
    }

    private void PlaceTheParty(TurnOrder order, int steered, CreatureEntry entry)
    {
        _world.Party.AddRange(_start.PartySlots);
        if (!_start.FromOtherSegment)
        {
            // TurnOrder is initialised only on a fresh start; a segment change keeps the order it
            // already has.
            order.Init(steered, _world.Party);
        }

        for (var stream = 0; stream < _start.BannerLeaders.Count; stream++)
        {
            _motion.BannerLeader[stream] = _start.BannerLeaders[stream];
        }
        for (var stream = 0; stream < _start.CameraRotation.Count; stream++)
        {
            _motion.CameraRotation[stream] = _start.CameraRotation[stream];
        }
        foreach (var m in _start.Members)
        {
            var creature = _roster[m.Slot];
            creature.Position = m.Position;
            creature.Angles = m.Angles;
            creature.LastStep = m.LastStep;
            creature.WalkGoal = m.WalkGoal;
            creature.WalkSpeed = m.WalkSpeed;
            // The move budget is the walk speed times 32; a speed of 3 gives 96.
            creature.MoveBudget = m.WalkSpeed * MoveBudgetScale;
            creature.Height = m.Height;
            creature.Target = m.Target;
            creature.Riding = m.Riding;
            creature.Mount = m.Mount;
            creature.Flags = m.Flags;
            creature.Flags2 = m.Flags2;
            creature.ImpulseDirection = m.ImpulseDirection;
            creature.ImpulseSpeed = m.ImpulseSpeed;
            creature.DeathState = m.DeathState;
            creature.AiFlags = m.AiFlags;
            creature.InUse = 1;
            creature.Group = m.Group;
            creature.PartyFollow = m.PartyFollow;
            // The member's Player value goes to both the creature and its record.
            creature.Player = m.Record.Player = m.Player;
            creature.MemberMass = m.Record.BodySize;
            m.Fight?.Restore(creature, m.Record);
            creature.CurrentSpell = 0;
            creature.CurrentItem = 0;
            // Passes ability index 5 of the record; this is skipped when no entry helper is given.
            entry?.MemberAir(m.Slot, m.Record.Abilities[AirAbility]);
            m.RestoreMan?.Invoke(creature);
            creature.EyeParts = m.EyeParts;
            if (m.EyesShutAtLoad)
            {
                CreatureTurn.ShutEyes(creature);
            }
            // the matrix is not persisted - rebuilt from the angles alone
            CreatureMotion.UpdateMatrix(creature);
            var body = MemberBody(m, creature);
            body.SetCollisionBase(m.Position);
            _world.CreatureObjects[m.Slot] = body;
            // A body joins the grid only when AiFlags bit value 2 is clear and the load is not
            // from another segment.
            if ((m.AiFlags & 2) == 0 && !_start.FromOtherSegment)
            {
                _world.Grid.Add(body, m.Position);
            }
            // The roster count grows to cover the slot: slot 4 with Count 2 gives 5, and a lower
            // slot leaves the count unchanged.
            _roster.Count = m.Slot >= _roster.Count ? m.Slot + 1 : _roster.Count;
        }
    }

    private WorldObject MemberBody(StartingMember m, Creature c)
    {
        var body = new WorldObject
        {
            ObjectTag = ObjectRef.Creature(m.Slot).Value,
            Frame = m.Frame,
            State = m.State,
            FallTime = m.FallTime,
            Visible = (byte)(m.Visible ? 1 : 0),
            ModelLift = m.ModelLift,
            ModelRadius = m.ModelRadius,
            TileX = -1,
            Creature = c,
            Sequences = Sequences(m.Animations),
            Animations = m.Animations,
            Attachments = m.Attachments,
            FrameMotion = m.FrameMotion,
            Parts = new WorldObject?[PartsOf(m.Attachments)]
        };
        body.CreatePolygonGroups(m.EyeParts, false);
        _appearance.SetShadow(m.Slot, body);
        return body;
    }

    /// <summary>
    /// Gives 16 part slots for no attachments or 16 or fewer, and otherwise the attachment count:
    /// 20 points give 20, 10 give 16.
    /// </summary>
    internal static int PartsOf(ModelAttachments? points) => points is null || points.Count <= AttachPlaces
        ? AttachPlaces
        : points.Count;


    private void ArmTheBodies(IReadOnlyList<ItemKind> items)
    {
        for (var slot = 0; slot < _roster.Count; slot++)
        {
            var creature = _roster[slot];
            var weapon = creature.Equipment[0];
            // Equipment[0] is an index into the item kinds; a negative or out-of-range index gives
            // reach 0.
            creature.WeaponReach = weapon >= 0 && weapon < items.Count ? items[weapon].Reach : 0;
        }
    }

    private void PlaceTheCreatures(CreatureEntry entry)
    {
        // The count is the larger of the snapshot's count and the roster's. Slots from 6 up are
        // cleared and slots 0 to 5, the party placed earlier, are kept.
        var count = _start.CreatureCount > _roster.Count ? _start.CreatureCount : _roster.Count;
        for (var slot = 6; slot < count; slot++)
        {
            _roster[slot].Clear();
        }

        foreach (var s in _start.Creatures)
        {
            if (entry != null && s.Template is { } template)
            {
                // Entry.Init needs the saved position and angles before PlaceCreature restores the
                // real slot, so the record is first restored into a throwaway creature.
                var scratch = new Creature();
                s.Restore(scratch);
                entry.Init(s.Slot, s.RecordId, template, scratch.Position, scratch.Angles);
            }
            PlaceCreature(s, s.Slot);
        }
        // The count is set once all saved creatures are placed; PlaceCreature itself never changes
        // it.
        _roster.Count = count;
    }

    private void EndRamping()
    {
        for (var slot = 0; slot < _roster.Count; slot++)
        {
            var creature = _roster[slot];
            // Only in-use creatures with Action or ActionArg 12 and an existing body are reset.
            if (creature.InUse == 0 || (creature.Action != 12 && creature.ActionArg != 12) || !_world.CreatureObjects.ContainsKey(slot))
            {
                continue;
            }

            creature.Action = 0;
            creature.ActionArg = 0;
            creature.Gait = 0;
            // Cause 47 asks for the slot's ready animation. Its result also becomes the current
            // sequence, with the phase clock at zero, before it is played.
            var ready = (short)_animations.ReadyAnimation(slot, ReadyAsked);
            creature.ActionAnimation = ready;
            creature.AnimSeq = ready;
            creature.PhaseClock = 0;
            _animations.PlayAnimation(slot, creature.ActionAnimation, -1, -1, -1);
        }
    }

    private void PartyTimers()
    {
        for (var member = 0; member < 6; member++)
        {
            _motion.ReadyWait[member] = 3000;
            // Each of the six members waits 3000, and its look timer is a draw plus 5, times 1000;
            // a draw of 2 gives 7000.
            _motion.ReadyLook[member] = (_random.Next(8) + 5) * 1000;
        }
    }

    /// <summary>
    /// Restores the record into the roster slot, builds and files the body, and then attaches
    /// items. Creatures whose type has kind flag 0x40 get a hung wheel instead of their attached
    /// items.
    /// </summary>
    private void PlaceCreature(StartingCreature s, int slot)
    {
        s.Restore(_roster[slot]);
        MakeBody(s, slot);
        FileBody(s, slot, null);
        if (_roster[slot].Type is { } type && (type.KindFlags & ShipKind) != 0)
        {
            _attachments.HangWheel(slot);
        }
        else
        {
            _attachments.Restore(slot, s.AttachedItems);
        }

        if (_entry != null && s.Template is { } template)
        {
            _entry.LookRestored(slot, template, s.AttachedItems);
            _entry.ScaleRestoredExperience(_roster[slot], template);
        }

        if (s.Body.ShadowGone)
        {
            // Texture value 255 is written when the saved body had no shadow.
            _world.CreatureObjects[slot].ShadowTexture = 255;
        }
    }

    public void MakeBody(StartingCreature s, int slot)
    {
        // Records the template for TemplateOf. A null template is stored as null.
        _templates[slot] = s.Template;
        var body = new WorldObject
        {
            ObjectTag = ObjectRef.Creature(slot).Value,
            ObjectFlags = DefaultObjectFlags,
            Flags108 = CreatureFlags108,
            State = s.Body.State,
            FallTime = s.Body.FallTime,
            Visible = s.Body.Visible,
            ModelLift = s.Body.ModelLift,
            ModelRadius = s.Body.ModelRadius,
            TileX = -1,
            Creature = _roster[slot],
            Sequences = Sequences(s.Animations),
            Animations = s.Animations,
            Frame = s.Frame,
            Attachments = s.Attachments,
            FrameMotion = s.FrameMotion,
            Parts = new WorldObject?[PartsOf(s.Attachments)]
        };
        // The body is filed in the world before the polygon groups and shadow are set up, and
        // before texture registration.
        _world.CreatureObjects[slot] = body;
        body.CreatePolygonGroups(s.EyeParts, false);
        _appearance.SetShadow(slot, body);
        // Draws from the shared random stream, so every body built adds draws in creation order.
        _world.MonsterTextures.Register(slot, body, s.TextureFrames, _random);
        if (s.Turning is { } turning)
        {
            body.Turning = TurningObject.Make(turning.Model, body, turning.Flags);
            if (turning.Saved is { } saved)
            {
                body.Turning.Restore(saved);
            }
        }
    }

    public void FileBody(StartingCreature s, int slot, (Vec3 At, Vec3 Angles)? place)
    {
        var creature = _roster[slot];
        // A given place replaces the restored position and angles. Entrance filing passes the
        // creature's current values this way.
        if (place is { } given)
        {
            creature.Position = given.At;
            creature.Angles = given.Angles;
        }

        // Voices are cached per record id, so every creature of one record shares one WalkVoice,
        // built from the Sounds of the first to be filed.
        if (!_voices.TryGetValue(s.RecordId, out var voice))
        {
            voice = new WalkVoice { Kinds = s.Sounds };
            _voices[s.RecordId] = voice;
        }
        creature.Voice = voice;
        creature.EyeParts = s.EyeParts;
        CreatureTurn.ShutEyesAtLoad(creature);
        // Runs after eye parts are set and the eyes are shut, so the matrix comes from the final
        // angles.
        CreatureMotion.UpdateMatrix(creature);

        // The collision base and grid entry use the given place, or else the saved body position.
        // The body joins the grid only when the snapshot says it was on it.
        var at = place?.At ?? s.Body.Position;
        var body = _world.CreatureObjects[slot];
        body.SetCollisionBase(at);
        if (s.Body.OnTheGrid)
        {
            _world.Grid.Add(body, at);
        }
    }

    public IReadOnlyCollection<int> MadeCreatures => _made;

    /// <summary>
    /// EntranceSeams calls this during creature entrances; while it is null, fade requests do
    /// nothing.
    /// </summary>
    public Action<int, int, int, int, int>? Fade { get; set; }

    /// Files a creature record into a slot of the level's roster while play runs; a slot inside the party's range is
    /// replaced by the next free one.
    public int MakeCreature(int slot, int kind, Vec3 at, Vec3 angles, int target, int flags,
        HoldTriggers? holds, WalkNpcTalk? npcs)
    {
        // Any slot below 6 becomes the roster's current count: slot 3 with Count 40 becomes 40. A
        // slot of 6 or more is used as given.
        slot = slot >= 6 ? slot : _roster.Count;
        if (!Enter(slot, kind, at, angles, flags, holds, npcs))
        {
            // -1 means the kind has no summoned snapshot with a template; no target is set and
            // nothing is recorded.
            return -1;
        }

        _decisions.SetTarget(slot, target, 1);
        // Only successful runtime entries are recorded, kept sorted by slot.
        _made.Add(slot);
        return slot;
    }

    public void EnterTheListsCreatures(HoldTriggers? holds, WalkNpcTalk? npcs)
    {
        // A null FreshEntries list enters nothing. Each entry draws its prop textures before its
        // creature and mines, so the stream order follows the list.
        foreach (var entry in _start.FreshEntries ?? [])
        {
            PropPhases.Drawn(LevelLoadDraws.PropTextures(entry.TextureFrames, _random));
            if (entry.Creature is { } creature)
            {
                Enter(creature.Slot, creature.Kind, creature.At, creature.Angles, creature.Flags, holds, npcs);
            }

            foreach (var mine in entry.Mines)
            {
                PlaceMineGroup(mine);
            }
        }
    }

    // Each item goes into a different prop of the group, drawn at random from those still free.
    private void PlaceMineGroup(StartingMineGroup group)
    {
        // Pairs each prop slot with the stored place at the same index.
        var places = group.PropSlots.Select((slot, i) => (slot, group.PropPlaces[i])).ToList();
        foreach (var (tag, itemType, textures) in group.Items)
        {
            // Each pick is removed afterwards, so no two items of a group land in the same place.
            var pick = _random.Next(places.Count);
            var (slot, place) = places[pick];
            // A prop still in the world gives its live position; otherwise the stored place is
            // used.
            var position = _world.TerrainObjects.TryGetValue(slot, out var prop) ? prop.Position : place;
            _objects.CreateIn(tag, itemType, position, default, false, 0);
            PropPhases.Drawn(LevelLoadDraws.PropTextures(textures, _random));
            places.RemoveAt(pick);
        }
    }

    private bool Enter(int slot, int kind, Vec3 at, Vec3 angles, int flags, HoldTriggers? holds, WalkNpcTalk? npcs)
    {
        // Returns false when the kind has no summoned snapshot or that snapshot has no template;
        // the roster is then left untouched.
        if (_start.Summoned(kind) is not { Template: { } template } s)
        {
            return false;
        }

        var action = new CreatureEntrance(_roster, new EntranceSeams(this, s, template, holds, npcs))
        {
            ActiveNpcs = npcs?.Active.Count ?? 0
        };
        action.Enter(slot, kind, at, angles, flags, _start.Spoke);

        // Grows the count to cover the entered slot, as in PlaceTheParty.
        _roster.Count = slot >= _roster.Count ? slot + 1 : _roster.Count;
        return true;
    }


    private CreatureEntry Entry => _entry;
    private WorldMover Mover => _mover;
    private IAnimationSets Animations => _animations;
    private bool OwnsTheWorld => _ownsTheWorld;

    /// <summary>
    /// Adapts one CreatureEntrance run to this load for a single starting snapshot and template.
    /// Its callbacks reach the load's private state and helpers, and LoadRecord and LoadBody ignore
    /// the kind they are given.
    /// </summary>
    private sealed class EntranceSeams : ICreatureEntranceSeams
    {
        private LevelLoad _load;
        private StartingCreature _starting;
        private CreatureTemplate _template;
        private HoldTriggers? _holds;
        private WalkNpcTalk? _npcs;

        public EntranceSeams(LevelLoad load, StartingCreature s, CreatureTemplate template, HoldTriggers? holds, WalkNpcTalk? npcs)
        {
            _load = load;
            _starting = s;
            _template = template;
            _holds = holds;
            _npcs = npcs;
        }

        public void Clear(int mon)
        {
            // A slot with no body skips the world cleanup, but the entry helper's Clear still
            // runs.
            if (_load._world.CreatureObjects.TryGetValue(mon, out var dead))
            {
                _load._world.MonsterTextures.Remove(dead);
                _load._world.Grid.Remove(dead, dead.Position);
                dead.Visible = 0;
            }
            _load.Entry.Clear(mon);
        }

        public void LoadRecord(int mon, int kind) => _starting.Restore(_load._roster[mon]);

        public void LoadBody(int mon, int kind, Vec3 angles) => _load.MakeBody(_starting, mon);

        public void Init(int mon, int kind, Vec3 at, Vec3 angles) => _load.Entry.Init(mon, kind, _template, at, angles);

        public Vec3 AdjustBase(Vec3 at) => _load.Mover.AdjustBase(at, 0f);

        /// <summary>
        /// Files at the creature's current position and angles, which the entrance has already set,
        /// not at the snapshot's saved position.
        /// </summary>
        public void File(int mon)
        {
            var c = _load._roster[mon];
            _load.FileBody(_starting, mon, (c.Position, c.Angles));
        }

        public void MakeLoot(int mon) => _load.Entry.Loot(mon, _template);

        public void Dress(int mon, int flags) => _load.Entry.Equip(mon, _template, _load.Entry.AttachList(_template));

        public WorldObject Body(int mon) => _load._world.CreatureObjects[mon];

        /// <summary>
        /// True when bit value 8 of the template's special flags is set.
        /// </summary>
        public bool MayWaitUnderGround(int mon) => (_template.SpecialFlags & MayWait) != 0;

        public void Hold(int mon, float radius)
        {
            // Holds are added only when this load owns the world, and never when no HoldTriggers
            // were passed.
            if (_load.OwnsTheWorld)
            {
                _holds?.Add(mon, radius);
            }
        }

        public int ReadyAnimation(int mon, int cause) => _load.Animations.ReadyAnimation(mon, cause);

        public int DeadDownAnimation(int mon) => _load.Animations.DeadDownAnimation(mon, DeadCause);

        public void PlayAnimation(int mon, int animation, int next) => _load.Animations.PlayAnimation(mon, animation, next, -1, -1);

        public void Fade(int mon, int direction, int level, int target, int period) => _load.Fade?.Invoke(mon, direction, level, target, period);

        public void EnterNpc(int mon) => _npcs?.EnterMade(mon);
    }

    public PropTexturePhases PropPhases { get; }

    /// Put an object on the level while play runs, on the ground where its placement asks for it.
    public WorldObject PlaceObject(StartingObject placed)
    {
        // Fields are copied from the placement, then the position is replaced by its grounded
        // value. Registry move, grid entry and collision base all use that grounded value, in that
        // order.
        var body = new WorldObject
        {
            Position = placed.Position,
            ObjectTag = placed.Tag,
            ObjectFlags = placed.ObjectFlags,
            LightFlags = placed.LightFlags,
            Flags108 = placed.Kind108,
            Frame = placed.Frame,
            Animations = placed.Animations,
            Sequences = placed.Animations?.Sequences ?? [],
            PropMass = placed.PropMass,
            PropFloats = placed.PropFloats,
            ModelLift = placed.ModelLift,
            ModelRadius = placed.ModelRadius,
            Visible = placed.Visible,
            Heading = placed.Angles.Y,
            TileX = -1,
            TextureFrames = placed.TextureFrames
        };
        body.Position = OnTheGround(placed);
        _registry.Move(body, body.Position);
        _world.Grid.Add(body, body.Position);
        body.SetCollisionBase(body.Position);
        // Only prop tags look up their placement kind in the snapshot; other objects use kind 0.
        // Bit 0x10 of the kind is the flag passed when building polygon groups.
        var kind = new ObjectRef(placed.Tag).IsProp && _start.Props.TryGetValue(body.Slot, out var placement) ? placement.Kind : (byte)0;
        body.CreatePolygonGroups(placed.Groups, (kind & 0x10) != 0);
        _objects.File(body, placed.Angles, placed.Data, kind, placed.ModelHeight);
        // Only bodies with texture frames are handed to the prop texture phases.
        if (body.TextureFrames.Count > 0)
        {
            PropPhases.Owner(body);
        }
        return body;
    }

    /// <summary>
    /// Placements that do not adjust keep their position. Inside an area the position is snapped
    /// only when the placement asks for interior snapping. Outdoors a non-zero Y is kept as
    /// authored. Only Y 0 is lifted onto the ground, and terrain-following placements also probe
    /// four corners and sink.
    /// </summary>
    private Vec3 OnTheGround(StartingObject placed)
    {
        var at = placed.Position;
        if (!placed.Ground.Adjusts)
        {
            return at;
        }

        if (_level.AreaAt(at) != -1)
        {
            return placed.Ground.SnapsToInterior ? Mover.AdjustBase(at, 0f) : at;
        }

        if (at.Y != 0f)
        {
            return at;
        }

        at = Mover.AdjustBase(at, placed.Ground.OutdoorLift);
        if (!placed.Ground.FollowsTerrain)
        {
            return at;
        }

        // Probes 640 units either side along X and then along Z, keeping the lowest ground height
        // found.
        at = LowestCorner(at, -CornerOffset, 0f);
        at = LowestCorner(at, CornerOffset, 0f);
        at = LowestCorner(at, 0f, -CornerOffset);
        at = LowestCorner(at, 0f, CornerOffset);
        // The result sinks 192 below that lowest height; a lowest corner at Y 100 gives -92.
        return at with { Y = (float)(at.Y - 192d) };
    }

    // One corner at a time, never two neighbors added together.
    private Vec3 LowestCorner(Vec3 at, float dx, float dz)
    {
        var corner = Mover.AdjustBase(at with { X = at.X + dx, Z = at.Z + dz }, 0f);
        // The corner's height is taken only when X87.Below reports it lower than the current Y;
        // otherwise the position is returned unchanged.
        return X87.Below(corner.Y, at.Y) ? at with { Y = corner.Y } : at;
    }


    /// <summary>
    /// A null animation set gives an empty array of 256 sequence slots, so indexing by sequence
    /// number stays in range.
    /// </summary>
    internal static IReadOnlyList<AnimationSequence> Sequences(ModelAnimations? animations) =>
        animations?.Sequences ?? new AnimationSequence[SequenceSlots];

    private readonly StartingGame _start;
    private readonly TerrainRegistry _registry;
    private readonly WorldMover _mover;
    private readonly WalkLevel _level;
    private readonly IAnimationSets _animations;
    private readonly WalkItemObjects _objects;
    private readonly CreatureAttachments _attachments;
    private readonly CreatureEntry _entry;
    private readonly CreatureDecisions _decisions;
    private readonly bool _ownsTheWorld;
    private readonly CreatureTable _roster;
    private readonly MonsterAppearance _appearance;
    private readonly ObjectWorld _world;
    private readonly PartyMotion _motion;
    private readonly GameRandom _random;
    private readonly Dictionary<int, WalkVoice> _voices;
    private readonly Dictionary<int, CreatureTemplate> _templates;
    private readonly SortedSet<int> _made;

    private const float MoveBudgetScale = 32f;
    private const int AirAbility = 5;
    private const byte DefaultObjectFlags = 2;
    private const byte CreatureFlags108 = 2;
    private const byte ShipKind = 0x40;
    private const float CornerOffset = 640f;
    private const float CornerSink = -192f;
    private const int AttachPlaces = 16;
    private const int SequenceSlots = 256;
    private const int ReadyAsked = 47;
    private const int NoSequence = -1;
    private const byte MayWait = 8;
    private const int DeadCause = 26;
}
