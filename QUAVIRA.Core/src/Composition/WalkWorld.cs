/*
 * Builds and runs the walking level's world by holding its subsystems (creature roster, object
 * world, fight, items, events, NPC talk, sounds, camera) and tying them together, mostly by
 * filling the seam objects' delegates with this class's own methods and lambdas. Each frame starts
 * in Turn for a steered frame, or in LoopTurn and StatusTurn through UnsteeredTurn. These store
 * the frame time, rebuild the physics, party and view frames, and then step the Simulation; the
 * result is kept in Published. Many lambdas read fields such as _frameMs, _partyFrame and Steered
 * only when called, so they always see the current frame's values. When a level or segment
 * changes, KeepAcrossTheLoad and KeepAcrossTheSegment copy state from the previous WalkWorld into
 * this one. SetSteered moves steering to another member and updates every holder of the steered
 * index.
 */
using System.Text;
using QUAVIRA.Core.Atmosphere;
using QUAVIRA.Core.Automap;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Encounters;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.Interface;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using MoveFlags = QUAVIRA.Core.Physics.MoveFlags;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Speech;
using QUAVIRA.Core.Text;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

public sealed partial class WalkWorld : ISimulationChains
{
    /// <summary>
    /// Index into a member's Abilities array, used in EnterFromTown to work out each member's air
    /// maximum.
    /// </summary>
    private const int AirAbility = 5;
    /// <summary>
    /// Divisor for the frame throttle: a 90 ms frame gives 90 / 45 = 2.0, and a 45 ms frame gives
    /// 1.0.
    /// </summary>
    private const float ThrottleBase = 45f;
    /// <summary>
    /// A double, so that frame milliseconds are divided in double precision before the result is
    /// cast to float seconds.
    /// </summary>
    private const double MsPerSecond = 1000d;
    /// <summary>
    /// Gravity, swim sink and jump velocity are passed unchanged into a fresh PhysicsFrame at the
    /// start of every Turn and UnsteeredTurn.
    /// </summary>
    private const float Gravity = 300f;
    private const float SwimSink = 500f;
    private const float JumpVelocity = 3500f;
    private const int RunningStatusFlag = 1;
    /// <summary>
    /// Width of each spoke's block in the shared occupied table; Items.Occupied starts at Spoke *
    /// 16, so spoke 3 starts at 48.
    /// </summary>
    private const int SpokeCount = 16;
    /// <summary>
    /// Also serves as a multiplier in EnterFromTown: ReadyLook becomes (0..7 + 5) * 1000, which is
    /// 5000 to 12000.
    /// </summary>
    private const int ItemSlots = 1000;
    /// <summary>
    /// Index into the event state table whose nonzero value sets SpokeSixOpen in EncounterFacts; it
    /// is read only when the table is longer than this index.
    /// </summary>
    private const int SpokeSixOpenState = 1537;
    internal const int LocalPlayer = 1;
    /// <summary>
    /// Bit in a prop record's Kind2 that marks the prop as a fountain: a Kind2 of 0x81 has the bit
    /// set, and 0x01 does not.
    /// </summary>
    private const byte FountainPropFlag = 128;
    /// <summary>
    /// The ready mode that GiveAnItem checks before resetting the member's item and mode once the
    /// given slot is empty.
    /// </summary>
    private const int GiveMode = 31;
    private const int EmptySlot = 0;
    /// <summary>
    /// Written into Controls.Data when a give empties the slot, so the member's request operand
    /// names no item.
    /// </summary>
    private const int NoItem = -1;
    /// <summary>
    /// ResetSky writes this sky type so that the next frame builds the sky again.
    /// </summary>
    private const int NoSkyType = -1;
    /// <summary>
    /// Used twice: as the effect kind for the bubbles in Bubbles, and as the sound cue id that
    /// SetSteered plays.
    /// </summary>
    private const int BubblesKind = 43;
    /// <summary>
    /// Lift passed to the world clip when an item's fall is swept from the drop point to its
    /// resting place.
    /// </summary>
    private const float ItemSweepLift = 256f;

    /// <summary>
    /// The level's starting data; props, texts, spoke, members and saved state are read from it
    /// throughout, long after construction.
    /// </summary>
    private readonly StartingGame _start;
    private readonly WalkLevel _level;
    private readonly WorldClip _clip;
    private readonly TerrainRegistry _registry;
    private readonly PartySteering _steering;
    private readonly MarchingOrder _marching;
    private readonly ViewCamera _viewCamera;
    private readonly WalkPartySeams _partySeams;
    private readonly NpcTimers _npcTimers;
    private readonly GameRandom _random;
    private readonly WorldMover _mover;
    private readonly CreatureDecisions _decisions;
    private readonly CreatureTurn _creatureTurn;
    private readonly PartyMemberTurn _memberTurn;
    private readonly WalkCreatureSeams _creatureSeams;
    private readonly SpellWorld _spellWorld;
    private readonly RiderSwap _riders;
    /// <summary>
    /// Milliseconds of the current frame, set first in Turn and UnsteeredTurn; FrameMs,
    /// FrameSeconds, FrameThrottle, the encounter facts and the movement sound clock all read it.
    /// </summary>
    private int _frameMs;
    private readonly WalkSpeechDriver _speechDriver;
    /// <summary>
    /// Rebuilt each frame; Steer and the jump clock take a copy with Ramping refreshed from the
    /// Simulation at the moment they are called.
    /// </summary>
    private PartyFrame _partyFrame;
    /// <summary>
    /// Rebuilt each frame and passed to the view camera in View; running changes it only in steered
    /// frames.
    /// </summary>
    private ViewFrame _viewFrame;
    private readonly WalkClearSeams _clearSeams;
    private readonly FrameSteps _frameSteps;
    /// <summary>
    /// Null until set; VampireBoon falls back to the starting members' records while it is null.
    /// </summary>
    private MemberUpkeep? _upkeep;
    /// <summary>
    /// The creature table, indexed by slot; the party uses the first six slots (see the slot &lt; 6
    /// tests).
    /// </summary>
    private readonly CreatureTable _roster;
    private readonly SteeringVectors _vectors;
    /// <summary>
    /// Network role; OwnsTheWorld and the encounter and fountain rules all use the same test:
    /// single player, or the controller.
    /// </summary>
    private readonly NetRole _net;

    internal Party Party { get; }
    /// <summary>
    /// Exposes the world mover through its ground interface only.
    /// </summary>
    internal IGround Ground => _mover;
    internal MarchOrder MarchOrder { get; }
    internal PartyRest PartyRest { get; }
    internal Fauna Fauna { get; }
    internal CreaturePurges Purges { get; }
    internal LooseObjects Loose { get; }
    internal WalkSpeechDriver SpeechDriver => _speechDriver;
    internal bool OwnCamera => _start.OwnCamera;

    public SoundCues SoundCues { get; }
    public WorldSounds Sounds { get; }
    public WalkNpcTalk Npcs { get; }
    public WalkEventDeedSeams? EventDeeds { get; }
    public WalkEvents? Events { get; }
    public ObjectCollider Collider { get; }
    public Fight.Fight Fight { get; }
    public FightDeeds Deeds { get; }
    public WalkFightSeams FightSeams { get; }
    public CombatLog Log { get; }
    public IAnimationSets Animations { get; }
    public WalkPropEmitters PropFires { get; }
    public LevelAutomap Automap { get; set; }
    public Simulation Simulation { get; }
    public Sky Sky { get; }
    /// <summary>
    /// The frame result from the last Simulation.Step or MovementTurn; it is replaced on every
    /// frame, never merged.
    /// </summary>
    public WorldFramePublished Published { get; private set; }

    /// <summary>Starts an effect from the steered creature at the nearest living creature outside
    /// the party slots; -1 when there is none.</summary>
    public int StartEffectAtNearest(int kind, int spell)
    {
        // Distances are measured from the steered creature's position, not from its chest.
        var steered = _roster[Steered];
        var victim = -1; double nearest = double.MaxValue;
        foreach (var (slot, _) in World.CreatureObjects)
        {
            // Party slots 0 to 5 are never chosen as victims.
            if (slot < 6) continue;
            var c = _roster[slot];
            // Skips unused slots and creatures whose death state is set, so only living creatures
            // count.
            if (c.InUse == 0 || c.DeathState != 0) continue;
            var d = VectorMath.Magnitude(VectorMath.Delta(c.Position, steered.Position));
            // The comparison is strict, so on equal distances the slot met first in the world's
            // enumeration is kept.
            if (d < nearest) { nearest = d; victim = slot; }
        }
        if (victim < 0) return -1;
        // Both ends sit at three quarters of the creature's height; a creature 100 tall at Y 20
        // fires from Y 95.
        var from = Chest(steered);
        var to = Chest(_roster[victim]);
        // The facing is computed from the same two chest points, so the effect points along its
        // path; the steered creature is the owner.
        return Effects.Making.Make(kind, from, to, Steered, victim, spell, 0, -1, MissileGeometry.Facing(from, to));
    }

    /// <summary>The time of the current frame in ms.</summary>
    internal int FrameMs => _frameMs;

    /// <summary>
    /// 16 ms gives 0.016 s.
    /// </summary>
    internal float FrameSeconds => (float)(_frameMs / MsPerSecond);
    /// <summary>
    /// Unlike FrameSeconds, this divides as float: 30 ms gives 30 / 45 ≈ 0.667.
    /// </summary>
    internal float FrameThrottle => _frameMs / ThrottleBase;

    /// <summary>The session's single random source.</summary>
    public GameRandom Random => _random;

    /// <summary>Which place this segment is, fixed for the level.</summary>
    internal int Spoke => _start.Spoke;

    /// <summary>
    /// KeyCommandRules returns the new view distance and whether that change needs the sky rebuilt;
    /// the distance is stored before the reset is requested.
    /// </summary>
    public void ViewDistanceKeys(bool nearer, bool farther)
    {
        var (distance, reset) = KeyCommandRules.ViewDistance(Sky.ViewDistance, nearer, farther);
        Sky.ViewDistance = distance;
        if (reset) ResetSky();
    }

    /// <summary>The next frame builds the sky again.</summary>
    public void ResetSky() { Simulation.SkyType = NoSkyType; Simulation.ResetSkyFlag = true; }

    public void SwitchUpDownAxis() => Mouse.SwitchUpDownAxis();

    /// <summary>Each member's accepted request mode.</summary>
    public int[] ReadyModes => Controls.Modes;

    /// <summary>Each member's accepted request operand.</summary>
    public int[] ReadyData => Controls.Data;

    /// <summary>Each member's request record.</summary>
    public PartyControls Controls { get; }

    private readonly CreatureEntry _entry = null!;

    public MemberLexicon Lexicon { get; }

    public WalkLexiconWorld LexiconWorld { get; }

    /// <summary>Items underfoot and their resting places.</summary>
    public WalkItemObjects ItemObjects { get; }

    /// <summary>Ground items and who carries what.</summary>
    public WalkItemsInWorld Items { get; }

    /// <summary>
    /// Set once, in SeedFromTheSave; null before then.
    /// </summary>
    public ItemChanges? ItemChanges { get; private set; }

    /// <summary>Clips an item's path from above the drop down to where it comes to rest.</summary>
    private Vec3 ItemSweep(Vec3 from, Vec3 to)
        => _clip.Clip(from, to, false, ItemSweepLift, _mover.ClipOptionsNow, true).End;

    /// <summary>
    /// Builds the latch-pull rules over the roster and world; a prop slot with no starting record
    /// reports 0 as its Kind3.
    /// </summary>
    private LatchPulls Pulls(StartingGame start, WalkObjectMoveSeams moves) => new(
        _roster, World, _mover.PushList, () => Steered, moves)
    {
        PropKind3 = slot => start.Props.TryGetValue(slot, out var p) ? p.Kind3 : (byte)0,
    };

    /// <summary>
    /// Set in WithLatches; null until that runs.
    /// </summary>
    public PropLatch? Latches { get; private set; }

    /// <summary>
    /// Builds the prop latch and points three seam holders at its single LetGo method, so letting
    /// go acts the same from member, fight and party code.
    /// </summary>
    private WalkMemberSeams WithLatches(WalkMemberSeams memberSeams)
    {
        Latches = new PropLatch(_roster, World, Motion, Controls, new LatchSeams(this));
        memberSeams.LatchLetGo = FightSeams.LatchLetGo =
            _partySeams.LatchLetGo = Latches.LetGo;
        // Clicks only gets a latch route when clicks exist; the click target is cast to int for
        // the latch request.
        if (Clicks is { } clicks) clicks.Latch = (member, target) => Latches.Request(member, (int)target);
        return memberSeams;
    }

    /// <summary>
    /// Gives the latch system names and member speech from this world; a prop slot missing from the
    /// starting records gets an empty name.
    /// </summary>
    private sealed class LatchSeams : IPropLatchSeams
    {
        private readonly WalkWorld w;
        public LatchSeams(WalkWorld w) => this.w = w;
        public string PropName(int slot) => w._start.Props.TryGetValue(slot, out var p) ? p.Name : string.Empty;
        public string CreatureName(int mon) => w.MyName(mon);
        public void Talk(int member, int line, string text) => w.MemberTalk(member, line, text);
    }

    public CreatureClearing? Clearing { get; }

    /// <summary>
    /// The seams and the clearing refer to each other: the seams are built first, the clearing is
    /// built on them, and the seams' Clearing is then set to close the loop.
    /// </summary>
    private (WalkClearSeams, CreatureClearing) MakeClearing()
    {
        var seams = new WalkClearSeams(World, _registry);
        var clearing = new CreatureClearing(_roster, seams);
        seams.Clearing = clearing;
        return (seams, clearing);
    }

    /// <summary>The level's creature purges, with the clear seams wired to this world.</summary>
    private CreaturePurges WireThePurges(ConjureState conjured)
    {
        // Every clear seam is filled before the purges are built; the lambdas read Fight, the
        // roster and the world objects when they run.
        _clearSeams.Attachments = ItemObjects.Attachments;
        _clearSeams.AttackQueue = mon =>
            Fight.Queue.RemoveCreature(mon, all: true, FightSeams);
        _clearSeams.Simulation = Simulation;
        _clearSeams.VanishRule = mon => _creatureTurn.Vanish(mon, _roster[mon],
            World.CreatureObjects[mon], _creatureSeams.Frame);
        // Holds stays null when the level has no events.
        _clearSeams.Holds = Events?.World.Holds;
        _clearSeams.Npcs = Npcs;
        _clearSeams.DropRequiredRule = mon => Items.World.DropRequired(mon);
        return new CreaturePurges(_roster, World.Party, EncounterState, conjured, _random,
            _clearSeams);
    }

    public ConjureState Conjured { get; }

    /// <summary>The save's creature segments and its item table, copied into their tables; a
    /// shorter segment leaves the defaults past its length.</summary>
    private void TakeTheSegmentsSlots(StartingGame start)
    {
        // Nothing is copied when the start carries no saved slots, so the tables keep their
        // defaults.
        if (start.MadeSlots is not { } saved) return;
        // At most 20 encounter entries are taken, so a longer saved list is cut to 20; the fauna
        // and conjure lists take 10 each and the world items take 512.
        saved.Encounters.Take(20).ToArray().CopyTo(EncounterState.Creature, 0);
        EncounterState.PurgeIndex = saved.EncounterIndex;
        saved.Fauna.Take(10).ToArray().CopyTo(FaunaState.Creature, 0);
        FaunaState.Index = saved.FaunaIndex;
        saved.Conjured.Take(10).ToArray().CopyTo(Conjured.Creature, 0);
        saved.ConjureTime.Take(10).ToArray().CopyTo(Conjured.Time, 0);
        saved.ConjureTurn.Take(10).ToArray().CopyTo(Conjured.Turn, 0);
        saved.WorldItems.Take(512).ToArray().CopyTo(Items.World.List, 0);
        Items.World.PurgeIndex = saved.WorldItemIndex;
    }

    /// <summary>Loads the level's creature records; a fresh entry that does not come from
    /// another segment has the party follow, march and hide.</summary>
    private (LevelLoad, IReadOnlyList<int>) LoadTheLevel(StartingGame start, GameState state,
        IAnimationSets animations, IReadOnlyList<ItemKind> items, FrameSteps frameSeams)
    {
        // The load is given OwnsTheWorld, so whether this side may change the world is fixed when
        // the level loads.
        var load = new LevelLoad(start, state, _registry, _mover, _level, animations,
            ItemObjects, ItemObjects.Attachments, _entry, _decisions, OwnsTheWorld);
        var made = load.Run(TurnOrder, Steered, items);
        // The RestoredFromSave test sits in the loop condition, so a fresh start runs no
        // iterations; after a restore, each in-use creature that has an object is synced to it.
        for (var i = 0; start.RestoredFromSave && i < _roster.Count; ++i)
            if (_roster[i].InUse != 0 && World.CreatureObjects.ContainsKey(i))
                frameSeams.SyncCreatureObject(i);

        // The party setup runs here for a fresh level with no fresh-entry list; when there is such
        // a list, EnterTheLevelsCreatures runs the same three steps, so at most one of the two
        // does it.
        if (!start.FromOtherSegment && start.FreshEntries is null)
        {
            PartyFollow();
            frameSeams.MarchOrder();
            HideTheParty();
        }

        return (load, made);
    }

    /// <summary>
    /// Hides each in-use party member that has an object by setting Visible to 0; members without
    /// objects are skipped.
    /// </summary>
    private void HideTheParty()
    {
        foreach (var slot in World.Party)
            if (_roster[slot].InUse != 0 && World.CreatureObjects.TryGetValue(slot, out var obj))
                obj.Visible = 0;
    }

    /// <summary>Wires the load's fade and brings in the fresh entries' creatures.</summary>
    private void EnterTheLevelsCreatures(StartingGame start, FrameSteps frameSeams)
    {
        // The fade is wired even when there are no fresh entries; the lambda looks up the roster
        // and object when called, and passes a default last argument.
        Load.Fade = (mon, direction, level, target, period) => _creatureTurn.BeginFade(
            mon, _roster[mon], World.CreatureObjects[mon], direction, level, target, period,
            default);
        if (start.FreshEntries is null) return;
        // Brings in the creatures of the fresh-entry list, with the event holds (or null) and the
        // NPC talk.
        Load.EnterTheListsCreatures(Events?.World.Holds, Npcs);
        if (!start.FromOtherSegment)
        {
            PartyFollow();
            frameSeams.MarchOrder();
            HideTheParty();
        }
    }

    /// <summary>
    /// Remembers the member last passed to LoadView, so that KeepAcrossTheLoad can redo the view
    /// after the camera state is carried over.
    /// </summary>
    private int _loadViewMember;
    private void LoadView(int member)
    {
        _loadViewMember = member;
        View(new FrameView(Camera, member, true));
    }

    /// <summary>What crosses a level load from the world before.</summary>
    public void KeepAcrossTheLoad(WalkWorld before)
    {
        // The encounter clock continues from the previous world rather than restarting.
        EncounterState.Time = before.EncounterState.Time;
        before.Rest.ManaFraction.CopyTo(Rest.ManaFraction, 0);
        Body.CopyFrom(before.Body);
        // The view camera is carried over before LoadView, so the view update starts from the
        // previous world's camera state.
        _viewCamera.CarryFrom(before._viewCamera);
        LoadView(_loadViewMember);
        Effects.Table.AnimateClock = before.Effects.Table.AnimateClock;
        Simulation.WavePhase = before.Simulation.WavePhase;
        Weather.CopyFrom(before.Weather);
        // The effect pool's CRT random source is reseeded with the previous world's seed, so it
        // continues the same sequence.
        EffectPool.Crt.Reseed(before.EffectPool.Crt.Seed);
        // March places are copied only when both worlds have events and both arrays exist.
        if (before.Events?.MarchPlaces is int[] oldPlaces && Events?.MarchPlaces is int[] newPlaces)
            oldPlaces.CopyTo(newPlaces, 0);
        // The previous NPC message tables are handed on, so messages continue across the load.
        ShareMessages(before.Npcs.Messages.Tables);
    }

    /// <summary>The running message tables, handed to this level.</summary>
    public void ShareMessages(MessageTables program)
    {
        // This level's message ids are entered into the shared tables before the tables are
        // assigned to this level's NPC talk.
        StartingMessageIds.EnterLevel(program, _start.MessageIds);
        Npcs.Messages.Tables = program;
    }

    /// <summary>What crosses a change of segment: the load's share plus the party's bodies,
    /// controls, clocks and camera.</summary>
    public void KeepAcrossTheSegment(WalkWorld before)
    {
        // A segment change carries everything a load carries, then copies the party itself.
        KeepAcrossTheLoad(before);
        foreach (var slot in World.Party)
        {
            // Each party slot's creature record is copied from the old world; the object body is
            // copied only when both worlds have an object for that slot.
            CreatureCopy.Into(_roster[slot], before.Creatures[slot]);
            if (World.CreatureObjects.TryGetValue(slot, out var obj)
                && before.World.CreatureObjects.TryGetValue(slot, out var old))
                CreatureCopy.BodyInto(obj, old);
        }
        Motion.CopyFrom(before.Motion);
        before.Controls.KeptSpell.CopyTo(Controls.KeptSpell, 0);
        before.TurnOrder.Next.CopyTo(TurnOrder.Next, 0);
        Simulation.Clock.CopyFrom(before.Simulation.Clock);
        // The camera is taken from the old world before the view camera is carried once more, so
        // the carried view follows the taken camera.
        Camera.Take(before.Camera);
        _viewCamera.CarryFrom(before._viewCamera);
        Rest.Time = before.Rest.Time; Rest.Minute = before.Rest.Minute;
        Time.PhaseMultiplier = before.Time.PhaseMultiplier;
        Time.PhaseClock = before.Time.PhaseClock;
        Time.OptionsClock = before.Time.OptionsClock;
        // The fight rules keep their own copy of the phase multiplier, so it is pushed again after
        // the time state changes, as in StartTurnBased, TogglePhaseClock and UseOptions.
        Fight.Rules.PhaseMultiplier = Time.PhaseMultiplier;
    }

    /// <summary>Brings the party in from town around the entry place; false when it cannot be
    /// placed.</summary>
    public bool EnterFromTown(EntryPlace entry)
    {
        // Only members belonging to the same player as the first party slot are brought in.
        var party = World.Party;
        var player = _roster[party[0]].Player;
        // All party slots are marked unused first, so members of other players stay unused after
        // the entry.
        foreach (var slot in party) _roster[slot].InUse = 0;
        foreach (var slot in party.Where(p => _roster[p].Player == player))
        {
            // Each entering member waits 3000 before it is ready, with a random look delay of 5000
            // to 12000.
            Motion.ReadyWait[slot] = 3000;
            Motion.ReadyLook[slot] = (_random.Next(8) + 5) * ItemSlots;
            _roster[slot].LockedTarget = 0;
            _roster[slot].AnimSeq = 0;
            // The current and three later animation sequences are set to -1 through an unchecked
            // cast to short.
            _roster[slot].AnimSeqBack = _roster[slot].LaterSequences[0] =
                _roster[slot].LaterSequences[1] = _roster[slot].LaterSequences[2] = unchecked((short)-1);
            // The air maximum is recomputed only when the deeds have an air system and the slot
            // has a party member.
            if (Deeds.Air is { } air
                && Inventory.Members[slot] is { } member)
            {
                _roster[slot].AirMax = air.Max(slot, member.Abilities[AirAbility]);
                air.Refresh(slot);
            }
            // Grouping happens before the slot is marked in use again.
            PartyEntry.Group(slot, party, _roster, Motion.Follow);
            _roster[slot].InUse = 1;
        }

        var seams = new WalkPartyEntrySeams(_level, World, _roster, _mover, null);
        // On a failed placement this returns false before rows, leads, quest states and the view
        // are set up.
        if (!PartyEntry.PlaceAroundEntry(player, entry, party, _roster, Motion.CameraRotation,
                TrigTables.Game, seams)) return false;

        // Each of the six rows gets its leader before the first slot is made the leader of the
        // whole party.
        for (var row = 0; row < 6; row++)
            PartyEntry.LeadRow(row, party, _roster, Motion.Follow, Motion.BannerLeader);

        PartyEntry.Lead(party[0], party, _roster, Motion.Follow, Motion.BannerLeader);

        // Quest states are set only when the level has events.
        if (Events is { } eventsRef)
            new PartyQuestStates(_roster, Inventory.Members, eventsRef.World.States, new WalkQuestSeams(Items.World, _roster)).Set(party, _net.MultiPlayer, _net.Controller);
        LoadView(party[0]);
        return true;
    }

    /// <summary>
    /// Clips the landing path with a lift of 768 and no final flag, using seams marked for in-play
    /// object space.
    /// </summary>
    private RiderLanding RiderLanding() => new(
        _roster,
        new WalkPartyEntrySeams(_level, World, _roster, _mover, WalkObjectSpaceSeams.InPlay),
        (from, to) => _clip.Clip(from, to, false, 768f, _mover.ClipOptionsNow, false),
        TrigTables.Game);

    /// <summary>A creature's name for a message line.</summary>
    private string MyName(int creature) => Messages?.Text.MyName(creature) ?? "";

    /// <summary>A party member speaks a line of its race's talk file; a '$' in the line is
    /// replaced by the text, else the text is appended.</summary>
    public void MemberTalk(int member, int line, string text = "")
    {
        // Nothing is said when the slot has no member, when the race has no talk file, or when the
        // file lacks the line.
        var partyMember = Inventory.Members[member];
        if (partyMember is null) return;
        var pak = _start.Texts?.TalkPaks.GetValueOrDefault((int)partyMember.Race);
        if (pak is null || pak.IndexOf(line) < 0) return;
        var message = pak.Message(line);
        if (text.Length > 0)
        {
            // Only the first '$' is replaced: with "Take $ now" and the text "the key", the line
            // reads "Take the key now"; without a '$', the text is appended.
            var at = message.IndexOf('$');
            message = at < 0 ? message + text : message.Substring(0, at) + text + message.Substring(at + 1);
        }
        // The finished line is encoded as Latin-1 bytes for the NPC speech.
        Npcs.MemberSpeaks(member, Encoding.Latin1.GetBytes(message));
    }

    /// <summary>The level's projectiles.</summary>
    public WalkEffects Effects { get; }

    public TurningObjects TurningObjects { get; }

    /// <summary>The level's crates.</summary>
    public WalkCrates Crates { get; private set; } = null!;

    /// <summary>The level's prop objects in file order.</summary>
    public IReadOnlyList<WorldObject> PlacedProps { get; set; } = [];

    /// <summary>
    /// Wires loot, sounds and crates, then door pushing and trap effects; the crates seam reads the
    /// event effects and item boxes through lambdas each time they are used.
    /// </summary>
    private void WireProps(StartingGame start, WalkDeedSeams deedSeams)
    {
        FightSeams.Loot = Items.DropLoot;
        WireTheSounds(start);
        deedSeams.Crates = Crates = new(start, ItemObjects, Load.PlaceObject, () => Events?.Instructions._effects, () => Items.Boxes);
        // An item's water surface is read from the BSP water height at that point.
        ItemObjects.WaterSurface = point => _creatureSeams.BspWaterY(point);
        // Door pushing is wired only when the level has events and the start's events carry hulls.
        if (Events is { } doorEvents && start.Events?.Hulls is { } hulls)
        {
            var doorPush = new WalkDoorPush(_clip, Collider, World, _registry, _mover.PushList)
            {
                SeatRiders = SeatRiders,
            };
            // The mover for a set of door entities is found by matching that exact list reference
            // among the doors, and then taking that door's area.
            doorEvents.Pusher = new EntityPushing(World, doorPush,
                entities => _level.Area(doorEvents.Doors.First(d => d.Value == entities).Key).Mover, hulls);
        }
        // A trap fires through Effects.Making.Tell, with the facing worked out from its start and
        // end points.
        Items.TrapEffect = (kind, from, to, owner, target, spell) =>
            Effects.Making.Tell(kind, from, MissileGeometry.Facing(from, to), to, owner, target, spell, 0);
    }

    /// <summary>
    /// Shares one effect system among the spell and missile seams, and points the effects at the
    /// game camera.
    /// </summary>
    private void WireEffects(WalkSpellEffectSeams spellSeams, WalkMissileSeams missileSeams, WalkDeedSeams deedSeams)
    {
        spellSeams.Effects = Effects;
        Effects.ViewCamera = Camera;
        missileSeams.Effects = Effects;
        missileSeams.Sounds = Sounds;
        deedSeams.FinalBlast = mon => Effects.Accumulation.FinalBlast(mon, _start.Spoke);
    }

    /// <summary>Bubbles above a creature's head.</summary>
    private void Bubbles(int mon)
    {
        // The bubbles start and end at the top of the head, Y plus the full height, so they have
        // no travel.
        var c = _roster[mon];
        var over = c.Position; over.Y = c.Position.Y + c.Height;
        // NoFacing is never assigned, so the effect gets Mat3's default value. The creature owns
        // the bubbles, with no target, no spell and no flags.
        Effects.Making.Tell(BubblesKind, over, NoFacing, over, mon, -1, -1, 0);
    }

    private static readonly Mat3 NoFacing;

    /// <summary>
    /// Connects object extensions, the jump clock and the NPC seams; the jump clock copies the
    /// current party frame with the Simulation's current Ramping.
    /// </summary>
    private void WireLateSeams(FrameSteps frameSeams, WalkNpcSeams npcSeams, TargetSearch targets, NavTables nav)
    {
        var objects = Items.ObjectExtensions;
        objects.SyncCreature = frameSeams.SyncCreatureObject;
        _partySeams.Extensions = _creatureSeams.Extensions = objects;
        if (EventDeeds != null) EventDeeds.Extensions = objects;
        _creatureSeams.JumpClock = member => _steering.MaxMoveJumpClock(member,
            member == Steered, _partyFrame with { Ramping = Simulation.Ramping });
        npcSeams.NavPoints = (bsp, id) => NavPointOf(nav, bsp, id);
        npcSeams.Targets = targets;
        // The change and poison lambdas do nothing when there are no messages.
        npcSeams.ChangeShown = (kind, who, value) => Messages?.Say.NpcChange(kind, who, value);
        npcSeams.Casting = () => Deeds.Casting;
        npcSeams.PoisonShown = who => Messages?.Send(Messages.Say.Event(EventLine.PoisonLine, who, 0));
    }

    /// <summary>A nav point's position: the terrain's table for the terrain, else the area's
    /// own table; null when the point is not there.</summary>
    private Vec3? NavPointOf(NavTables nav, int bsp, int id)
    {
        // A bsp of -1 means the terrain. An id must be above 0 and below both terrain counts, and
        // a node whose Links is the same object as node 0's Links counts as absent.
        if (bsp == -1)
        {
            var terrain = _start.Nav?.Terrain;
            return terrain is not null && id > 0 && id < (nav.Terrain?.Count ?? 0)
                && id < terrain.Count
                && !ReferenceEquals(terrain[id].Links, terrain[0].Links)
                ? nav.Terrain!.Nodes[id].Position : null;
        }
        // Area ids are mapped through the events; without events the index is 0, which gives null.
        var area = Events?.NavPointIndex(bsp, id) ?? 0;
        return area > 0 && nav.Areas.TryGetValue(bsp, out var table) && area < table.Count
            ? table.Nodes[area].Position : null;
    }

    public WalkPolymorphSeams Forms { get; private set; } = null!;

    /// <summary>
    /// Builds the object move seams and calls SeedFromTheSave midway, so ItemChanges and the save
    /// state exist before the encounter, trap and form seams are set.
    /// </summary>
    private WalkObjectMoveSeams WireTheRulesParts(WalkSpellLineSeams lineSeams, Party party)
    {
        var moves = new WalkObjectMoveSeams(_clip, _mover, () => _partySeams.Physics);
        moves.Extensions = Items.ObjectExtensions;
        SeedFromTheSave(_start);
        Items.ChestCreatures = Encounters.ChestCreature;
        Items.TrapCreatures = new TrapCreature(_roster, Animations);
        lineSeams.Encounters = Encounters;
        lineSeams.Members = party;
        // The form seams dismount without the first flag and redress through Dress, so a changed
        // form is shown in new gear.
        lineSeams.Forms = Forms = new WalkPolymorphSeams(_roster, World, _clearSeams, m => Inventory.Members[m],
            _start.ItemKinds, _start.MemberModelOf)
        {
            Dismount = (rider, mount) => Deeds.Bookkeeping.Dismount(rider, mount, false, true),
            Redress = Dress,
            Follow = _frameSteps.SyncCreatureObject,
        };
        // Group teleports exist only when the level has events.
        lineSeams.Teleports = Events is { } events
            ? new GroupTeleport(_roster, slot => party[slot], Motion.BannerLeader, new WalkGroupTeleportSeams(events.Instructions._moves))
            : null;
        return moves;
    }

    /// <summary>The save's spell, member and holding state, copied into this world.</summary>
    private void SeedFromTheSave(StartingGame start)
    {
        start.Portals?.ApplyTo(_spellWorld);
        // Each saved list is taken only up to its destination's length, so a longer saved list is
        // cut rather than copied past the end.
        start.NpcStatus.Take(Fight.Book.NpcStatus.Length).ToArray().CopyTo(Fight.Book.NpcStatus, 0);
        foreach (var member in start.Members)
        {
            _spellWorld.MemberHomeTown[member.Slot] = member.Record.HomeTown;
            member.SpellMemory.Take(Controls.SpellMemory[member.Slot].Length).ToArray().CopyTo(Controls.SpellMemory[member.Slot], 0);
            Controls.SpecialOperations[member.Slot] = member.SpecialOperation;
        }
        // The light, spirit-eye and held arrays are copied whole, in the order the save keeps
        // them.
        start.SpellLights.Radius.CopyTo(Motion.SpellLight, 0);
        start.SpellLights.Brightness.CopyTo(Motion.SpellBrite, 0);
        start.SpiritEye.ToArray().CopyTo(Motion.SpiritEye, 0);
        start.Held.Item1.ToArray().CopyTo(Motion.CombatId, 0);
        start.Held.Item2.ToArray().CopyTo(Motion.LatchedProp, 0);
        start.Held.Item3.ToArray().CopyTo(Controls.InspectLevel, 0);
        start.Held.Item4.ToArray().CopyTo(Controls.InspectTrap, 0);
        FightSeams.ItemList = () => Items.World;
        ItemChanges = new ItemChanges(Inventory.Kinds, start.SpellPlaces, _roster, Party, Inventory.Maker, Deeds.Spells,
            Fight.Book, new WalkItemChangeSeams(Controls, () => Steered));
        if (Events is { } events)
        {
            // The event deed state gets this spoke's occupied marks, and the items see the shared
            // table starting at Spoke * 16.
            events.DeedState.SeedOccupied(start.Spoke, start.Events.Occupied);
            Items.Occupied = (events.DeedState.Occupied, start.Spoke * SpokeCount);
        }
    }

    public PortalState Portals => PortalState.Of(_spellWorld);

    private void SetUpSegmentsAndRiding(StartingGame start, WalkDeedSeams deedSeams, FrameSteps frameSeams)
    {
        // The segment request starts out naming this spoke.
        if (Events is { } events)
            events.DeedState.Segment = new SegmentRequest(start.Spoke, 0, -1, 0, 0);
        // The cast to uint rejects both negative slots and slots of 16 or more in a single test:
        // -1 becomes a very large value.
        foreach (var (slot, record) in start.MountRecords.Where(r => (uint)r.Item1 < 16u))
            Mounts.Records[slot].Take(record);
        var mountSeams = new WalkMountSeams(World, Mounts, frameSeams.SyncCreatureObject);
        deedSeams.Mounts = Mounts;
        deedSeams.Riding = new WalkRidingSeams(this, mountSeams);
        // Seating and mount requests are built here, and only after the mount records are filled.
        Seating = new MountSeating(_roster, World, mountSeams);
        MountRequests = new WalkMountRequestSeams(this, deedSeams);
        _creatureSeams.SeatRiders = SeatRiders;
        if (Clicks is { } clicks)
        {
            // Order lines and mount clicks are wired only when clicks exist.
            clicks.OrderLine = _creatureSeams.StraightLineEnd;
            clicks.Mount = Ride;
        }
    }

    public MountSeating Seating { get; private set; } = null!;

    private void SeatRiders(int mon, int mount) => Seating.Seat(mon, mount);

    public WalkMountRequestSeams MountRequests { get; private set; } = null!;

    /// <summary>
    /// The action lock holds the member while the mount request runs; the panel is marked dirty
    /// both before and after.
    /// </summary>
    private void Ride(int member, uint target)
    {
        Motion.ActionLock[member] = 1; Motion.PanelDirty[member] = true;
        MountRequest.Request(_roster, MountRequests, member, new ObjectRef(target).Index);
        Controls.PanelClear = 1;
        Motion.ActionLock[member] = 0; Motion.PanelDirty[member] = true;
    }

    public MountTable Mounts { get; }

    /// <summary>
    /// Clears the member's combat target and latched prop.
    /// </summary>
    public void ForgetTargets(int member)
    {
        Motion.CombatId[member] = 0;
        Motion.LatchedProp[member] = 0;
    }

    public void Dismount(int member, int mount) => Deeds.Bookkeeping.Dismount(member, mount, true, true);

    /// <summary>
    /// Removes the member's object from the grid at its current position, so this has to run before
    /// that position changes.
    /// </summary>
    public void Unfile(int member)
    {
        if (World.CreatureObjects.TryGetValue(member, out var obj))
            World.Grid.Remove(obj, _roster[member].Position);
    }

    public void RemoveFromRegistry(int member)
    {
        if (World.CreatureObjects.TryGetValue(member, out var obj))
            _registry.Remove(obj);
    }

    public int InteriorOf(int member) => _level.AreaAt(_roster[member].Position);

    /// <summary>
    /// Adds the object at the current position and moves its collision base there; members without
    /// an object are skipped.
    /// </summary>
    public void File(int member)
    {
        if (World.CreatureObjects.TryGetValue(member, out var obj))
        {
            World.Grid.Add(obj, _roster[member].Position);
            obj.SetCollisionBase(_roster[member].Position);
        }
    }

    /// <summary>
    /// The creature's eyes are shut before the inventory redresses the member.
    /// </summary>
    public void Dress(int member)
    {
        QUAVIRA.Core.Creatures.CreatureTurn.ShutEyes(_roster[member]);
        Inventory.Redress(member);
    }

    /// <summary>
    /// Sets a switch state through the event link states with -1 as the first argument; without
    /// events it does nothing.
    /// </summary>
    public void SetSwitch(int sw, int state)
    {
        if (Events is { } events)
            new LinkStates(events.World).SetSwitch(-1, sw, state);
    }

    /// <summary>
    /// Sets quest states for the whole party, as EnterFromTown does at its end.
    /// </summary>
    public void QuestStates()
    {
        if (Events is { } events)
            new PartyQuestStates(_roster, Inventory.Members, events.World.States, new WalkQuestSeams(Items.World, _roster)).Set(World.Party, _net.MultiPlayer, _net.Controller);
    }

    /// <summary>
    /// Clears the simulation's target and its update remainder.
    /// </summary>
    public void ClearPointer()
    {
        Simulation.ClearTarget();
        Simulation.UpdateRemainder = 0;
    }

    public MovementSounds MoveSound { get; private set; } = null!;

    internal IReadOnlyDictionary<int, StartingProp> PropKinds => _start.Props;

    /// <summary>
    /// Movement sounds treat a member as female when its Sex is 1, and read the frame time through
    /// a lambda, so it is always this frame's value.
    /// </summary>
    private void WireTheSounds(StartingGame start)
    {
        _partySeams.Sounds = Sounds;
        _partySeams.Movement = MoveSound = new MovementSounds(new MoveSounds(MoveSoundStops.On(Sounds.Stage)), Sounds, _random,
            member => Party[member]?.Sex == 1, () => _frameMs, start.Spoke);
    }

    /// <summary>
    /// Wires item and item-use text only when both the messages and the text names exist; otherwise
    /// the item text delegates stay as they were.
    /// </summary>
    private void WireItemTexts(StartingTexts names)
    {
        var messages = Messages;
        if (messages is null || names is null) return;
        Items.Show = messages.StandIn;
        Items.Name = messages.Text.MyName;
        // Kinds outside 1 to Count - 1 fall back to the form "item 7".
        Items.KindName = kind => kind > 0 && kind < names.KindNames.Count ? names.KindNames[kind] : $"item {kind}";
        Items.TrapText = messages.Say.Trap;
        messages.Say.BoxName = Items.BoxName;
        Items.RateText = messages.Say.Rate;
        Items.GiveText = messages.Say.Give;
        Items.ReceiptText = messages.Say.Receipt;
        Items.AwardText = messages.Say.Award;
        ItemUseLines.Show = line => messages.Send([line]);
        // A curse line carries the name of the item worn in the slot given as its value.
        ItemUseLines.CurseText = (line, member, value) => messages.Say.Curse(line, member, value, WornName(member, value));
    }

    /// <summary>The name of the item a member wears in a slot, or empty.</summary>
    private string WornName(int member, int slot)
    {
        // Gives "" for a missing member, a slot out of range, an empty slot, or an item id of 0 or
        // below or beyond the kinds table.
        var partyMember = Inventory.Members[member];
        if (partyMember is null || slot < 0 || slot >= partyMember.Items.Length) return "";
        var item = partyMember.Items[slot];
        if (item is null || item.Id <= 0 || item.Id >= Inventory.Kinds.Count) return "";
        return Encoding.Latin1.GetString(ItemNames.Text(ItemNames.OfInstance(item, false), Inventory.Kinds[(int)item.Id], item));
    }

    /// <summary>
    /// One MemberTalk serves the inventory, items and trade seams.
    /// </summary>
    private void WireTrade(WalkNpcSeams npcSeams)
    {
        Inventory.MemberTalk = Items.MemberTalk = Npcs.TradeSeams.MemberTalk = MemberTalk;
        Items.NpcGift = Npcs.Trade.Give;
        Npcs.Animations = Items.Animations;
        npcSeams.TradeOpened = (member, npc) =>
        {
            // A trade opens only with an NPC that has a mind; the member is put in ready mode 35
            // with the NPC as its operand.
            if (_roster[npc].Mind is null) return;
            Controls.SetReadyMode(member, 35, npc, 1);
            Npcs.TradeList.Open(member, npc);
        };
        // The cast to uint turns a negative kind into an out-of-range index, so it gets an empty
        // name, as a kind past the list does.
        if (Messages is not null && _start.Texts is { } names)
            Npcs.TradeSeams.TradeText = (line, member, kind, price) => Messages.Say.Trade(line, member,
                (uint)kind < names.KindUnknownNames.Count ? names.KindUnknownNames[kind] : string.Empty, price);
    }

    /// <summary>
    /// The same move is applied to the world party order, the NPC party order and the event party
    /// order when there is one; each list is changed only when both indices are below its count.
    /// </summary>
    public void ReorderParty(int from, int to)
    {
        foreach (var order in new IList<int>?[] { World.Party, Npcs.Npc.PartyOrder, Events?.World.Party })
            if (order is not null && from < order.Count && to < order.Count)
                PartyDrag.Reorder(order, from, to);
    }

    /// <summary>
    /// The fight rules get the new multiplier right after turn-based mode starts.
    /// </summary>
    public void StartTurnBased()
    {
        Time.StartTurnBased();
        Fight.Rules.PhaseMultiplier = Time.PhaseMultiplier;
    }

    public void TogglePhaseClock()
    {
        Time.TogglePhaseClock();
        Fight.Rules.PhaseMultiplier = Time.PhaseMultiplier;
        // The message reports whether the game is now turn-based.
        Messages?.Send([Messages.Say.PhaseClock(Time.TurnBased)]);
    }

    public FightTurnSeams TurnSeams { get; }
    public WalkSpellEffectSeams SpellSeams { get; private set; } = null!;
    public WalkRestSeams RestSeams { get; private set; } = null!;
    public Levels Levels { get; }

    /// <summary>
    /// Seeds each starting member's vampire boon into the upkeep, by slot.
    /// </summary>
    private MemberUpkeep UpkeepOf(StartingGame start, Party party)
    {
        var upkeep = new MemberUpkeep(_roster, party, Motion, Deeds.Sheet, Inventory.Kinds, start.Spells, Npcs.ReachSeams);
        foreach (var member in start.Members)
            upkeep.VampireBoon[member.Slot] = member.VampireBoon;
        return upkeep;
    }

    /// <summary>
    /// When there is no upkeep, the boon comes from the starting member with that slot, or 0 if
    /// there is none.
    /// </summary>
    public int VampireBoon(int member) => _upkeep is { } upkeep
        ? upkeep.VampireBoon[member]
        : _start.Members.FirstOrDefault(m => m.Slot == member)?.VampireBoon ?? 0;

    private Levels LevelRulesOf(StartingGame start)
        => new(start.Characters, start.SpellPlaces, SpellIndex.Of(start.SpellPlaces), _roster, _random, new LevelQueries());

    /// <summary>
    /// A status frame views the given member through the status camera; LoopTurn views the camera
    /// man through the game camera.
    /// </summary>
    public void StatusTurn(int frameMs, int member) => UnsteeredTurn(frameMs, new FrameView(StatusCamera, member, false));

    public void LoopTurn(int frameMs) => UnsteeredTurn(frameMs, new FrameView(Camera, CameraMan, true));

    /// <summary>One frame without steering input: the clock and physics as in Turn, then the
    /// simulation step.</summary>
    private void UnsteeredTurn(int frameMs, FrameView view)
    {
        // Differs from Turn: running is off, the pick is 0, the fight ramp is checked,
        // FrameStarting is raised, and the full Simulation.Step runs instead of the movement turn.
        _frameMs = frameMs;
        var dt = (float)(frameMs / MsPerSecond);
        var clock = new FrameClock(frameMs, frameMs / ThrottleBase, dt);
        Simulation.Clock.PumpTick(frameMs, 1, _net);
        // The physics frame is shared by the party and creature seams and must be in place before
        // the step, because the seams read it during the step.
        _partySeams.Physics = new PhysicsFrame(dt, Gravity, SwimSink, JumpVelocity);
        _creatureSeams.Physics = _partySeams.Physics;
        Simulation.CheckFightRamp();
        _partyFrame = new PartyFrame(clock, Simulation.Ramping, EncounterState.Distance, _start.Spoke, Time.PhaseMultiplier, false,
            _start.OwnCamera, Steered);
        _viewFrame = new ViewFrame(dt, false, _start.OwnCamera, true);
        FrameStarting?.Invoke();
        var input = new WorldFrameInput(frameMs, dt, 0u, Steered, _net, false);
        Published = Simulation.Step(in input, view);
    }

    public CameraState StatusCamera { get; }

    public void OpenStatusView(int member)
    {
        // The status eye sits 113 below the creature's top: a creature 150 tall at Y 10 gives an
        // eye at 47.
        var creature = Creatures[member];
        var rotation = Motion.CameraRotation[member];
        var eye = creature.Position;
        eye.Y = (float)(creature.Height - 113d + creature.Position.Y);
        // Pitch and roll come from the member's camera rotation, and the heading from the
        // creature's own Y angle.
        _viewCamera.Place(StatusCamera, eye, new Vec3(rotation.X, creature.Angles.Y, rotation.Z));
    }

    public int LevelLine(Vec3 from, Vec3 to) => _creatureSeams.LevelLineStopping(from, ref to);

    public int DrawnLine(Vec3 from, ref Vec3 to) => _creatureSeams.DrawnLine(from, ref to);

    public int AreaAt(Vec3 at) => _level.AreaAt(at);

    public TerrainTiles Terrain => _level.Terrain;

    public PartyWipe Wipe { get; }

    /// <summary>
    /// Passes each party member's player and petrified state to the wipe check.
    /// </summary>
    public bool CheckPartyWipe(int frameMs)
        => Wipe.Check(World.Party.Select(s => Party[s]).Select(m => (m.Player, m.Petrified)), 1, frameMs);

    /// <summary>
    /// Levels the steered member's view by zeroing the pitch and roll and keeping the heading.
    /// </summary>
    public void CenterView()
    {
        var rotation = Motion.CameraRotation[Steered];
        rotation.X = 0f;
        rotation.Z = 0f;
        Motion.CameraRotation[Steered] = rotation;
    }

    /// <summary>
    /// A target counts as named when its key gives a non-empty entity name for this spoke.
    /// </summary>
    public bool EntityNamed(uint target)
        => BspEntityName.Of(_start.EntityNames, _start.Spoke, BspEntityName.KeyOf(target)).Length > 0;

    /// <summary>
    /// Made creatures get the event holds (or null) and the NPC talk, as entering creatures do.
    /// </summary>
    public int MakeCreature(int slot, int kind, Vec3 at, Vec3 angles, int target, int flags)
        => Load.MakeCreature(slot, kind, at, angles, target, flags, Events?.World.Holds, Npcs);

    public IReadOnlyList<int> FoliageKinds { get; private set; } = [];

    public IReadOnlyCollection<int> MadeCreatures => Load.MadeCreatures;

    public LevelLoad Load { get; }

    /// <summary>Pumps the simulation clock for one frame.</summary>
    public void Pump(int frameMs)
    {
        // Only the clock advances; no movement, physics or simulation step runs.
        Simulation.Clock.PumpTick(frameMs, 1, _net);
    }

    /// <summary>One steered frame: the clock and physics, the simulation's movement turn, the
    /// mouse's keys folded into the held keys, then the party body's walk.</summary>
    public void Turn(MovementKeys keys, int frameMs, uint pick, ScreenPointer pointer = default)
    {
        // The frame time, physics and frames are set before the movement turn, because the
        // simulation reads them during it.
        _frameMs = frameMs;
        var dt = (float)(frameMs / MsPerSecond);
        var clock = new FrameClock(frameMs, frameMs / ThrottleBase, dt);
        Simulation.Clock.PumpTick(frameMs, 1, _net);
        _partySeams.Physics = new PhysicsFrame(dt, Gravity, SwimSink, JumpVelocity);
        _creatureSeams.Physics = _partySeams.Physics;
        _partyFrame = new PartyFrame(clock, Simulation.Ramping, EncounterState.Distance, _start.Spoke, Time.PhaseMultiplier, keys.Run,
            _start.OwnCamera, Steered);
        _viewFrame = new ViewFrame(dt, keys.Run, _start.OwnCamera, true);
        var input = new WorldFrameInput(frameMs, dt, pick, Steered, _net, false);
        Published = Simulation.MovementTurn(in input, new FrameView(Camera, CameraMan, true));
        // The named-target hint is worked out from the pick after the movement turn, using
        // creature kind flags, prop lookups through clicks, and entity names.
        Mouse.AfterDraw(PointerRules.NamedTarget(pick, s => _roster[s].Type?.KindFlags ?? (byte)0,
            slot => (Clicks as ITargetActionSeams)?.Prop(slot), EntityNamed));
        Mouse.Read(0, pointer, () => MouseMotion(), frameMs, _vectors, (x, y) => InterfaceFieldAt(x, y), keys,
            MoveArrows.FieldCount > 0, MoveArrows.FirstField);
        var mouse = Mouse.Keys;
        // Mouse keys are OR'd into the held keys: a keyboard Forward that is false with a mouse
        // Forward that is true gives Forward true.
        keys = keys with
        {
            Forward = keys.Forward || mouse.Forward,
            Back = keys.Back || mouse.Back,
            MoveLeft = keys.MoveLeft || mouse.StepLeft,
            MoveRight = keys.MoveRight || mouse.StepRight,
            LookLeft = keys.LookLeft || mouse.LookLeft,
            LookRight = keys.LookRight || mouse.LookRight,
        };
        // The party body walks the camera man's object, which is the steered member after
        // SetSteered.
        Body.Walk(World.CreatureObjects[CameraMan], keys, clock, _vectors, World);
        // The roll that the walk left in the vectors is applied to the game camera last.
        _viewCamera.TakeRoll(Camera, _vectors.ViewRoll);
    }

    public void PartyFollow() => _decisions.Follow(Motion, Steered, _net.MultiPlayer);

    /// <summary>
    /// FrameStarting is raised after the move input is processed.
    /// </summary>
    public void Steer(int member)
    {
        _steering.ProcessMoveInput(member, _vectors, _partyFrame with { Ramping = Simulation.Ramping });
        FrameStarting?.Invoke();
    }

    public Action? FrameStarting { get; set; }
    public MouseLook Mouse { get; private set; } = null!;

    /// <summary>
    /// Each call replaces the mouse handler with a new one built from the options, so earlier mouse
    /// state is dropped.
    /// </summary>
    public void UseOptions(RuleOptions options)
    {
        EncounterState.SpawnFrequency = options.SpawnFrequency;
        _entry.Difficulty = options.Difficulty;
        _spellWorld.SafeMode = options.SafeMode;
        Sky.ViewDistance = options.ViewDistance;
        MoveArrows.Shown = options.MoveArrows;
        Mouse = new MouseLook(options.Mouse, WorldViewArea.Initial);
        Time.UseOptionsClock(options.PhaseClock);
        Fight.Rules.PhaseMultiplier = Time.PhaseMultiplier;
    }

    /// <summary>The spoken-line queue.</summary>
    public SpeechQueue Speech { get; }

    /// <summary>
    /// Reads and writes the speech driver's flag.
    /// </summary>
    public bool SoundOff { get => _speechDriver.SoundOff; set => _speechDriver.SoundOff = value; }

    /// <summary>Mouse motion for the next frame, filled by the platform.</summary>
    public Func<(int Across, int Up)> MouseMotion { get; set; } = static () => (0, 0);

    /// <summary>The interface field under a pointer spot.</summary>
    public Func<int, int, int> InterfaceFieldAt { get; set; } = static (_, _) => 0;

    /// <summary>
    /// The member whose input drives the party; changed only through SetSteered.
    /// </summary>
    public int Steered { get; private set; }
    public int CameraMan { get; private set; }

    /// <summary>Hands steering to another member: the old one's walk and waiting reply end,
    /// group mates swap their state, and the clicks, items, events, lead and camera follow.</summary>
    public void SetSteered(int member)
    {
        // The bubbles kind is played as the sound cue for the switch.
        SoundCues.Play(BubblesKind);
        int oldSteered = Steered;
        var oldSteeredChar = _roster[oldSteered];
        var nextChar = _roster[member];

        // A reply still waiting on the old member is aborted before steering moves.
        if (Npcs.Messages.Replies[oldSteered].Waiting != 0)
            Npcs.Messages.AbortReply(oldSteered);
        // An old member that is walking (Action 1) is stopped, and its walk animation ends.
        if (oldSteeredChar.Action == 1)
        {
            oldSteeredChar.Action = 0;
            oldSteeredChar.ActionArg = 0;
            oldSteeredChar.Gait = 0;
            Animations.EndWalk(oldSteered);
        }

        // Group mates change places; a mount's passenger follows with the player.
        if (oldSteeredChar.Group == nextChar.Group)
        {
            // A rider swap happens only when the old member rides and the new one does not.
            if (oldSteeredChar.Riding != -1 && nextChar.Riding == -1)
                _riders.Swap(oldSteered, member);
            else if ((nextChar.Flags & MoveFlags.HeadUnder) != 0 && X87.Below(nextChar.Height, oldSteeredChar.Height))
            {
                var p = nextChar.Position;
                p.Y = (float)((double)oldSteeredChar.Position.Y + oldSteeredChar.Height - nextChar.Height);
                nextChar.Position = p;
            }
            // State travels with the body.
            nextChar.Flags = (nextChar.Flags & ~MoveFlags.Impulse) | (oldSteeredChar.Flags & MoveFlags.Impulse);
            nextChar.ImpulseDirection = oldSteeredChar.ImpulseDirection;
            nextChar.ImpulseSpeed = oldSteeredChar.ImpulseSpeed;
            oldSteeredChar.Flags &= ~MoveFlags.Impulse;
        }
        // Every holder of the steered index is updated before the lead, camera and target changes
        // that follow.
        Steered = member;
        if (Clicks != null) Clicks.Steered = member;
        Items.Steered = member;
        if (Events != null) Events.World.Steered = member;
        PartyEntry.Lead(member, World.Party, _roster, Motion.Follow, Motion.BannerLeader);
        SetCameraMan(member);
        // A combat target that has gone away is dropped for the new member.
        LetGoOfGoneTarget(member);
        Mouse.ClearFilter();
        // The new steered member moves to the end of the turn order.
        TurnOrder.PutLast(member, World.Party.Count);
        // -1 clears the actions of every member.
        ClearActions(-1);
        Simulation.ResetSkyFlag = true;
    }

    /// <summary>Clears the party's actions; `member` names the kept one, or -1 for all.</summary>
    public void ClearActions(int member) => Motion.ClearActions(member, World.Party, _roster);

    public TurnOrder TurnOrder { get; }

    /// <summary>Drops a member's combat target when the creature or object it names is gone.</summary>
    private void LetGoOfGoneTarget(int member)
    {
        // A combat id of 0 means no target.
        var t = (uint)Motion.CombatId[member];
        if (t == 0) return;
        var r = new ObjectRef(t);
        if (r.IsCreature)
        {
            // A creature target is dropped when its slot is unused or has no object; an item or
            // prop target is dropped when its terrain object is gone.
            if (_roster[r.Index].InUse == 0 || !World.CreatureObjects.ContainsKey(r.Index)) Motion.CombatId[member] = 0;
        }
        else if (r.IsItem || r.IsProp)
        {
            if (!World.TerrainObjects.ContainsKey(r.Index)) Motion.CombatId[member] = 0;
        }
    }

    private void SetCameraMan(int member)
    {
        int oldTarget = CameraMan;

        // The old member is shown again when the game owns its camera, or when both are party
        // slots in different groups; in other cases it stays hidden.
        if (_start.OwnCamera || oldTarget < 6 && member < 6 && _roster[oldTarget].Group != _roster[member].Group)
        {
            World.CreatureObjects[oldTarget].Visible = 1;
        }
        CameraMan = member;
        // The new camera man is hidden; if it is the same member as before, it ends hidden even
        // after the line above shows it.
        World.CreatureObjects[member].Visible = 0;
        if (Events != null) Events.World.CameraMan = member;
    }

    public EncounterState EncounterState { get; }
    public FaunaState FaunaState { get; }
    public RandomEncounters Encounters { get; }

    /// <summary>The per-frame facts the encounters need.</summary>
    public EncounterFrame EncounterFacts() => new(
        FrameMs: _frameMs,
        Spoke: _start.Spoke,
        RulesHere: !_net.MultiPlayer || _net.Controller,
        MultiPlayer: _net.MultiPlayer,
        NpcStopTime: Npcs.Npc.StopTime,
        SpokeSixOpen: Events is { } events
            && events.World.States.All.Length > SpokeSixOpenState
            && events.World.States.All[SpokeSixOpenState] != 0);

    /// <summary>The random source's seed, as a recording carries it.</summary>
    public uint RandomSeed => _random.Seed;

    /// <summary>Reseeds the random source from a recording.</summary>
    public void ReseedFromRecording(uint seed) => _random.Reseed(seed);

    public void CreatureTurn(int creature, int ticks)
    {
        // Slots with no creature type are skipped.
        if (_roster[creature].Type is null) return;
        // The creature seams get a fresh turn frame before the run, so the seam lambdas see this
        // turn's facts.
        _creatureSeams.Frame = TurnFacts();
        _creatureTurn.Run(creature, ticks, _creatureSeams.Frame);
    }

    private TurnFrame TurnFacts()
    {
        // The party counts as under orders when the steered member's order type is nonzero.
        var atCommand = Motion.OrderType[Steered] != 0;

        return new TurnFrame(new WalkFrame(
            _frameMs, Simulation.UpdateFrequency, (float)(_frameMs / MsPerSecond),
            Simulation.CrushTick, true, _start.Spoke, Steered,
            atCommand, Simulation.Ramping),
            Time.RampUpSubtract, Time.PhaseMultiplier, false,
            Npcs.Npc.StopTime, Sky.ViewDistance,
            _net.MultiPlayer, _net.Controller, EncounterState.Creature, Motion.BannerLeader,
            false,
            []);
    }

    public GameTime Time { get; }

    public void NpcTimers(int frameMs) => _npcTimers.Run(frameMs);

    public void MemberTurn(int member, int ticks)
    {
        // The member turn uses the same frame as the creature seams, with the steered member as
        // the only entry in the final list.
        var frame = TurnFacts();
        _creatureSeams.Frame = frame;
        _memberTurn.Run(member, ticks, new MemberFrame(frame, true, ReadyModes, [Steered]));
    }

    public Vec3 View(FrameView view)
    {
        // Updates the view camera from the member's object and returns the camera position that
        // results.
        _viewCamera.Update(World.CreatureObjects[view.Member], view.Member, view.Camera, Body, _viewFrame);
        return view.Camera.Position;
    }

    /// <summary>The party's rest state, as a save carries it.</summary>
    public RestState Rest { get; }

    public TorchLights Torches { get; }

    /// <summary>
    /// Sets RestSeams, and builds the fountains before the rest system is returned, so the fountain
    /// minute is wired first.
    /// </summary>
    private PartyRest StartRest(StartingGame start, Party party)
    {
        var seams = new WalkRestSeams(() => Fight.Damage, Inventory, Torches, () => ItemUse, () => Simulation.Clock.Seconds)
        {
            Messages = Messages,
        };
        RestSeams = seams;
        var rest = new PartyRest(_roster, party, Deeds.Sheet, Npcs.Npc.MindBits, _random, Rest,
            Motion.PanelDirty, seams);
        MakeFountains(start, _decisions, seams);
        return rest;
    }

    /// <summary>The level's fountains.</summary>
    public IReadOnlyList<Fountain> Fountains { get; private set; } = [];

    public FountainDrinking? FountainDrink { get; private set; }

    /// <summary>Builds the level's fountains off the start's records and lays the drinking rules
    /// on the rest system's minute.</summary>
    private void MakeFountains(StartingGame start, CreatureDecisions decisions,
        WalkRestSeams rest)
    {
        var defs = new List<Fountain>();
        // The starting fountains are copied through StartCopy.Deep.
        defs.AddRange(start.Fountains.Select(StartCopy.Deep));
        Fountains = defs.AsReadOnly();
        var drink = new FountainRules(_roster, Inventory.Members, Fountains, Motion.PanelDirty,
            _random,
            new WalkFountainSeams(this, decisions));
        // A tag is a fountain when its prop record exists and has the fountain bit in Kind2;
        // without events, an id maps to tag 0.
        var drinking = FountainDrink = new FountainDrinking(_roster, Fountains, drink,
            id => Events is { } w ? (uint)w.World.Ids.TagOrNone(id) : 0u,
            tag => start.Props.TryGetValue(new ObjectRef(tag).Index, out var record)
                && (record.Kind2 & FountainPropFlag) != 0);
        // Each rest minute runs the fountain rules, with a flag telling whether this side rules
        // the world.
        rest.FountainMinute = () => drinking.Minute(!_net.MultiPlayer || _net.Controller);
    }

    /// <summary>
    /// Marks the panel dirty before drinking and clears the panel afterwards; with no fountain
    /// drinking it does nothing.
    /// </summary>
    private void DrinkAtFountain(int member, uint target)
    {
        Motion.PanelDirty[member] = true;
        FountainDrink?.Drink(member, target);
        Controls.PanelClear = 1;
    }

    /// <summary>Gives the item in a slot to a target; when the giving empties the slot, the
    /// member's current item and ready mode are reset.</summary>
    private void GiveAnItem(int member, uint target, int slot)
    {
        // The member's target and current item are set before the give, because the give reads
        // them.
        Motion.ActionLock[member] = 1; Motion.PanelDirty[member] = true;
        _roster[member].Target = (int)target;
        _roster[member].CurrentItem = slot;
        Items.Deeds.GiveItem(member, (int)target, slot);
        // The reset happens only in give mode and only when the slot is now empty; the member then
        // goes back to ready mode 21.
        if (Controls.Modes[member] == GiveMode && Items.ItemIn(member, slot) == 0)
        {
            Items.StoreLoad(member, Items.Load(member));
            _roster[member].CurrentItem = -1;
            Controls.Data[member] = NoItem;
            Controls.SetReadyMode(member, 21, 0, 1);
        }
        Controls.PanelClear = 1;
        Motion.ActionLock[member] = 0; Motion.PanelDirty[member] = true;
    }

    public WalkMessages? Messages { get; }

    /// <summary>The shared move-arrow panel, drawn and clicked by the front end.</summary>
    public MoveArrowPanel MoveArrows { get; }

    public WalkEffectPoolSeams EffectPool { get; }
    public Weather Weather { get; }

    /// <summary>Seeds the weather for a world that does not follow another.</summary>
    private void StartWeather(StartingGame start)
    {
        // A world that follows another has its weather copied in KeepAcrossTheLoad instead.
        if (!start.FollowsAnotherWorld)
            Weather.Init(new GameRandom(start.RandomSeed), EffectPool.CrtRandom);
    }

    private (WalkEventDeedSeams?, WalkEvents?) WireEvents(StartingGame start, GameState state, NavTables nav, Party party,
        CreatureTurning creatureTurning, FrameSteps frameSeams, WorldSounds sounds, TargetFacts targetFacts)
    {
        // Without start events or hulls, both results are null, and the event-based wiring
        // elsewhere is skipped.
        if (start.Events is not { Hulls: { } hulls } startEvents) return (null, null);
        // The deed state shares the controls' mode and data arrays and the dirty-panel array,
        // rather than copies of them.
        var deedState = new EventDeedState
        {
            ReadyMode = Controls.Modes,
            ReadyData = Controls.Data,
            PanelDirty = Motion.PanelDirty,
            Pools = start.Pools,
            Fires = start.Fires,
            Weather = Weather,
        };
        var deedSeams = new WalkEventDeedSeams(_level, nav, World, _roster, party, _registry, _mover, creatureTurning, this,
            () => _creatureSeams.Physics, sounds);
        // Translations set the sky-reset flag through a lambda and seat riders through SeatRiders.
        var events = new WalkEvents(startEvents, start, state, nav, _decisions, hulls,
            new WalkTranslationSeams(_level, World, frameSeams, () => Simulation.ResetSkyFlag = true) { SeatRiders = SeatRiders },
            this, deedState, ItemObjects.Objects, deedSeams, () => _mover.PushList)
        {
            MarchPlaces = targetFacts.MarchingPlace,
        };
        return (deedSeams, events);
    }

    private void WireTalk(TalkGestures gestures, WalkNpcSeams npcSeams, WalkDeedSeams deedSeams, WalkMemberSeams memberSeams)
    {
        // The talk seams get dialog, speech, gestures, targets, sight lines and the leave and
        // vanish rules from this world.
        var talk = Npcs.TalkSeams;
        talk.Dialog = Messages;
        talk.Speech = Speech;
        talk.Gestures = gestures;
        talk.Target = _decisions.SetTarget;
        talk.ViewLine = ViewLine;
        talk.LeaveAllRule = NpcLeavesAll;
        talk.VanishRule = npc => _creatureTurn.Vanish(npc, _roster[npc], World.CreatureObjects[npc], _creatureSeams.Frame);
        WireTrade(npcSeams);
        Npcs.TradeSeams.Traits = Deeds.Sheet;
        Npcs.TradeSeams.React = Deeds.Bookkeeping.NpcReacts;
        // Without messages, trade shows nothing.
        Npcs.TradeSeams.Show = Messages is null ? null : Messages.StandIn;
        if (Messages is not null) Messages.Npc = Npcs.Messages;
        deedSeams.Npcs = _creatureSeams.Npcs = Npcs;
        memberSeams.NpcsNoticing = Npcs.MemberMoved;
    }

    private WalkClicks ClicksOn(WalkEvents events, StartingGame start, GameState state, SpellWorld spellWorld)
    {
        // Clicks share the ready mode and data arrays, and handle chests through chest actions
        // built on the start's spells.
        var clicks = new WalkClicks(events, start, state, _level, _mover, _decisions, ReadyModes, ReadyData, Requests, SoundCues,
            new ChestActions(this, start.Spells));
        // Safe mode is read through a lambda, so later changes to the option take effect.
        clicks.World = new ClickWorld(Controls, () => spellWorld.SafeMode, Npcs.Npc.MindBits, Npcs, Lexicon, Deeds.Spells,
            Simulation, () => null)
        {
            MemberTalk = MemberTalk,
            Name = MyName,
        };
        // Fountain and give clicks go to this world's DrinkAtFountain and GiveAnItem.
        clicks.Fountain = DrinkAtFountain;
        clicks.Give = GiveAnItem;
        return clicks;
    }

    public WalkClicks? Clicks { get; }
}
