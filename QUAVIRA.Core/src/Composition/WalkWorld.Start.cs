using QUAVIRA.Core.Atmosphere;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Encounters;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Speech;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

public sealed partial class WalkWorld
{
    /// <summary>The level's world, built from the start's game and the level's geometry: the
    /// tables and the level, the turns, the fight and its deeds, the items, then the level load
    /// (the game's first draws), the events and the talk, and last the seams wired to each
    /// other.</summary>
    public WalkWorld(StartingGame game, WalkLevelData level)
    {
        _start = game;
        // Nothing draws from this stream before the level load, whose draws must be the game's
        // first.
        _random = new GameRandom(game.RandomSeed);
        // The walk is the single-player client: this install holds authority over the world.
        _net = new NetRole(MultiPlayer: false, Controller: true);
        _roster = new CreatureTable();
        World = new ObjectWorld();
        Party = new Party();
        // The seats take the members' records before the fight and the inventory read them.
        foreach (var member in game.Members) Party[member.Slot] = member.Record;
        Motion = new PartyMotion();
        Body = new BodyInertia();
        Camera = new CameraState();
        StatusCamera = new CameraState();
        _vectors = new SteeringVectors();
        TurnOrder = new TurnOrder();
        EncounterState = new EncounterState();
        FaunaState = new FaunaState();
        // Every conjure slot starts never filled.
        Conjured = new ConjureState(Enumerable.Repeat((short)-1, ConjureState.Slots).ToArray());
        Rest = new RestState();
        Torches = game.Torches;
        Controls = new PartyControls();
        MoveArrows = new MoveArrowPanel();
        Weather = new Weather();
        Mounts = new MountTable();
        Wipe = new PartyWipe();
        SoundCues = new SoundCues();
        _spellWorld = new SpellWorld { Spoke = game.Spoke, SafeMode = game.SafeMode };
        Steered = game.Steered;
        CameraMan = game.CameraMan;
        var state = new GameState(_roster, World, Party, Motion, _random);
        // One array of world states behind the fight's flags, the deeds, the talk and the events;
        // a level without events keeps an empty one for every spoke.
        var states = new WorldStates(game.Events?.WorldStates ?? new byte[SpellWorld.Levels * WorldStates.PerSpoke], game.Spoke);

        // The level: its turning objects, the clip and the registry over it, and the mover.
        TurningObjects = new TurningObjects(World.Grid);
        _level = new WalkLevel(level, TurningObjects);
        _clip = new WorldClip(_level);
        _registry = new TerrainRegistry(level.Tiles.Width, level.Tiles.Height, () => level.Tiles, () => level.Interiors, _level.Area);
        Collider = new ObjectCollider(World.Grid, () => _level.Terrain);
        var moves = new WalkMoveSeams(_level, World, _clip, Collider, Party, level, _registry, TurningObjects,
            () => Simulation.WavePhase);
        _mover = new WorldMover(moves);
        Sounds = WalkSoundWiring.Make(SoundCues, _roster, World, game);
        Animations = new AnimationSets(_roster, World, _random);
        var creatureTurning = new CreatureTurning(_roster, World);
        _creatureSeams = new WalkCreatureSeams(_roster, World, _level, level, moves, _mover, _clip, creatureTurning, TurningObjects,
            game.Nav?.Interiors.ToDictionary(i => i.Key, i => i.Value.LeafToPoint) ?? new Dictionary<int, IReadOnlyList<short>>(),
            Animations, _random, Sounds);
        _partySeams = new WalkPartySeams(_level, moves, _mover, Animations);
        var clock = new WorldClock();
        clock.SetSeconds(game.WorldClockSeconds);
        _frameSteps = new FrameSteps(this, World, _registry);
        // The frame steps own the session's sky.
        Sky = _frameSteps.Sky;
        Sky.ViewDistance = game.ViewDistance;
        Simulation = new Simulation(World, _roster, clock, _level, this, _frameSteps) { Spoke = game.Spoke };
        _steering = new PartySteering(World, Party, Motion, Body, _partySeams);
        _marching = new MarchingOrder(World, Motion, _partySeams);
        _viewCamera = new ViewCamera(World, Motion, TrigTables.Game, _clip, _level, _partySeams);
        _npcTimers = new NpcTimers(_roster, World);

        // The walkers: the targets, the paths and the walker over the creature seams.
        var targetFacts = new TargetFacts();
        var targets = new TargetSearch(World, _creatureSeams, _random, targetFacts);
        var nav = game.Nav is { } startNav ? WalkNavigation.Build(startNav, level, _mover) : new NavTables();
        var paths = new PathFinder(World, _creatureSeams, _random, nav, new PathAvoidance(World, () => level.Tiles, _creatureSeams));
        _creatureSeams.Targets = targets;
        _creatureSeams.Walker = new CreatureWalker(World, paths, targets, _creatureSeams, _random);
        MarchOrder = new MarchOrder(_roster, targetFacts);

        // The turns reach the fight and its deeds through the turn seams, read at call time.
        var memberSeams = new WalkMemberSeams(_creatureSeams, Motion,
            member => _marching.March(member, _partyFrame with { Ramping = Simulation.Ramping }),
            () => Clicks, member => Events?.MemberMoved(member), Animations, () => _upkeep!, Simulation);
        TurnSeams = new FightTurnSeams(memberSeams, () => Fight, () => Deeds);
        _decisions = new CreatureDecisions(_roster, World, _random, TurnSeams);
        _creatureTurn = new(_roster, World, Motion, _decisions, creatureTurning, _random, TurnSeams);
        _memberTurn = new PartyMemberTurn(_roster, World, Motion, _decisions, _creatureTurn, _random, TurnSeams);
        Time = new GameTime(_roster, Motion, _decisions);

        // The voice and the window's messages; a start without texts has no messages.
        _speechDriver = new WalkSpeechDriver(game.Speech.Exists, game.Speech.PlayMs, SoundCues, Sounds.Stage,
            mon => (_roster[mon].Height, _roster[mon].Species));
        Speech = new SpeechQueue(_speechDriver, mon => _roster[mon].Species, game.Speech.Folders);
        var gestures = new TalkGestures(_roster, _random, new WalkTalkGestureSeams(Animations, () => Npcs.Acts));
        Messages = game.Texts is { } texts
            ? new WalkMessages(texts, _roster, Party, game.ItemKinds, game.Spells, () => Fight.Landing.Message,
                () => Fight.Damage.MadeLine, Speech, gestures, member => FightSeams.TakeBrokenArmor(member),
                slot => game.Props.TryGetValue(slot, out var prop) ? prop.Name : string.Empty, () => Fight.Damage.SurvivalLine)
            : null;
        Log = new CombatLog(Messages);

        // The fight over the ported seams, its blows witnessed for the lines, and its deeds.
        FightSeams = new WalkFightSeams(_roster, World, Animations, _mover, Log, _random, Sounds, Party);
        var fightSeams = new WalkBlowWitness(new PortedFightSeams(FightSeams, () => Deeds),
            (attacker, defender, weapon) => Messages?.BlowStarts(attacker, defender, weapon));
        Fight = new(_roster, World, Party, Motion, game.ItemKinds, game.FightSounds, _decisions, _random, fightSeams,
            new PortedQueueDeeds(FightSeams, () => Deeds), states.All);
        ItemObjects = new WalkItemObjects(game, game.ItemKinds, World, _registry, _level, _mover, _roster, ItemSweep, _random);
        var deedSeams = new WalkDeedSeams(_roster, World, () => _creatureTurn, TurnFacts, Animations, _creatureSeams, Log,
            ItemObjects.Attachments, Sounds, game.Spells, RiderLanding());
        var spellSeams = SpellSeams = new WalkSpellEffectSeams(Log, Sounds) { Creatures = _roster };
        var lineSeams = new WalkSpellLineSeams(Log, _level, World, _roster, () => Effects);
        var missileSeams = new WalkMissileSeams(World, _registry, _level, ItemObjects, _creatureSeams.LevelLineStopping,
            () => Items.World, () => Items.Deeds, member => _roster[member].Group, Log.ShowMessages, Animations);
        Deeds = new FightDeeds(Fight, _roster, World, Party, game.ItemKinds, game.Spells, states, game.FightSounds, _decisions,
            Motion, _spellWorld, _random, fightSeams, deedSeams, spellSeams, targets, spellSeams, lineSeams,
            new MissileParts(new MissileTable(), TrigTables.Game, OwnsTheWorld, missileSeams, Collider),
            summons: new SummonParts(() => _level.Terrain, Conjured, TrigTables.Game, OwnsTheWorld,
                new WalkSummonSeams(_level, World, _roster, _creatureSeams, _mover, MakeCreature) { Holds = () => Events?.World.Holds }));
        _riders = new RiderSwap(_roster, deedSeams);
        Levels = LevelRulesOf(game);

        // The party's things and the items in the world.
        Inventory = new WalkInventory(Party, game.ItemKinds, game.ItemIcons, game.SpellPlaces, _roster, _random, Fight.Damage,
            Deeds.Spells, Deeds.Weapons, Levels);
        ItemUseLines = new WalkItemUse(Deeds.Sheet)
        {
            Creatures = member => _roster[member],
            Hurt = (member, amount) => TurnSeams.Hurt(member, amount, -1),
        };
        ItemUse = new ItemUse(game.ItemKinds, game.SpellPlaces, Deeds.Spells.ItemSpell, Inventory.Equipment, _roster,
            Inventory.Members, _random, ItemUseLines, ItemUseLines);
        Items = new WalkItemsInWorld(game, state, Sounds, Fight, Deeds, FightSeams, ItemObjects, Inventory,
            game.Events?.Ids ?? new ObjectIds([], []), game.Events?.Switches ?? [],
            (member, target, slot, power) => Events?.HitTheSwitch(member, target, slot, power), Controls);
        Requests = new ItemRequests(Controls, Motion, _roster, Items);
        // A member's drop falls where DropPlace puts it, through the requests' drop.
        Inventory.Dropping = (kind, member, lifted, item) => Requests.DropItem(kind, DropPlace(member, lifted), item);
        deedSeams.Inventory = Inventory;
        deedSeams.Items = Items;
        deedSeams.Allies = new AllySpellTargets(_roster, World, targets);
        spellSeams.Items = Items;
        spellSeams.Minds = new MindReading(_roster, _random, new WalkMindSeams(() => Messages));
        FightSeams.Pack = Inventory.Inventory;
        FightSeams.Charges = Inventory.Charges;
        FightSeams.HandObjects = ItemObjects;
        FightSeams.Regrow = Items.Regrow;
        FightSeams.BlowShown = () => Messages?.BlowShown();
        // A creature whose treasure fell takes its template's own hands again.
        ItemObjects.WeaponsReset = mon => _entry.ResetWeapons(mon, Load.TemplateOf(mon));
        LexiconWorld = new WalkLexiconWorld(this);
        Lexicon = new MemberLexicon(game.Lexicon, LexiconWorld, Controls);

        // The level load, on the game's first draws.
        _entry = new CreatureEntry(_roster, Deeds.Air, Fight.Damage, new TreasureRules(game.TreasureLists, Inventory.Maker, _random),
            game.ItemKinds, _random, ItemObjects.Attachments, new WalkBodyLookSeams(World, _creatureSeams.Appearance, game.HelmHair))
        {
            Difficulty = game.Difficulty,
        };
        (Load, var foliage) = LoadTheLevel(game, state, Animations, game.ItemKinds, _frameSteps);
        FoliageKinds = foliage;
        TakeTheSegmentsSlots(game);

        // The events, the talk and the creatures the start's lists bring in.
        (EventDeeds, Events) = WireEvents(game, state, nav, Party, creatureTurning, _frameSteps, Sounds, targetFacts);
        var npcSeams = new WalkNpcSeams(Party, Inventory.Inventory, Deeds.Sheet, Fight, Deeds.Spells, _decisions,
            line => Messages?.Line(line), MyName, Animations, Levels, () => ItemUse)
        {
            Sounds = Sounds,
        };
        Npcs = new WalkNpcTalk(game, state, states, npcSeams, targets, () => Steered, Fight.Book, Inventory, Deeds.Spells, MyName);
        Npcs.Local.LexiconCleared = member => Lexicon.Clear(member, false);
        Npcs.TalkSeams.KeysHeard = Lexicon.AddKeys;
        WireTalk(gestures, npcSeams, deedSeams, memberSeams);
        EnterTheLevelsCreatures(game, _frameSteps);
        _partySeams.Fade = Load.Fade;
        Clicks = Events is { } events ? ClicksOn(events, game, state, _spellWorld) : null;

        // The effects over the pool and the effect seams.
        EffectPool = new WalkEffectPoolSeams(_level, level) { Surfaces = _creatureSeams.Surfaces };
        var effectSeams = new WalkEffectSeams(_creatureSeams.LevelLineStopping, _creatureSeams.LevelLine,
            at => _creatureSeams.IsWater(at, -1),
            new ModelSweep(_roster, World, _random, new PortedMissileSeams(missileSeams, Fight, Deeds.Spells,
                new LevelObjectSweep(_roster, World, Collider), bombSpell: Deeds.SpellHitsAt)),
            _mover, Deeds.SpellHitsAt, game.EffectSetFrames, game.EffectModelFrames, _level, World)
        {
            Clip = _clip,
            ClipOptionsNow = () => _mover.ClipOptionsNow,
            SetPictures = game.EffectSetPictures,
            Surfaces = _creatureSeams.Surfaces,
            Sounds = Sounds,
        };
        // The emitters and the drawing draw from the one forked stream the world has.
        Effects = new WalkEffects(_roster, World, _random, Sounds.Forked, game.Spells, effectSeams,
            new WalkAccumulationSeams(World, Fight, () => Deeds, _decisions, () => Effects, Sounds, Messages, _roster),
            EffectPool, game.BurstTypes);
        // The fire props pour into the emitters' own prop effects, which every frame animates.
        PropFires = new WalkPropEmitters(Effects.Emitters.Props);
        if (EventDeeds is { } eventDeeds) eventDeeds.Twiddled = PropFires.Twiddle;
        WireEffects(spellSeams, missileSeams, deedSeams);
        FightSeams.HitEffects = new CombatEffectStart(_roster, World, Effects.Making.Tell);
        FightSeams.QueuedEffects = new QueuedEffectStart(_roster, World, Effects.Making.Tell);
        StartWeather(game);

        // The encounters, the clearing, the fauna and the purges.
        var encounterSeams = new WalkEncounterSeams(_level, level.Interiors, World, _roster, _creatureSeams, _mover, MakeCreature,
            fallback => Events?.FindATarget(fallback) ?? fallback, paths)
        {
            MemberTalk = MemberTalk,
        };
        Encounters = new RandomEncounters(_roster, World, () => _level.Terrain, Party, Deeds.Sheet, game.EncounterTables,
            EncounterState, Conjured, TrigTables.Game, Fight.Damage, _random, encounterSeams);
        // Passing the encounter distance rolls at once, without the timer's countdown.
        _partySeams.Encounter = member => Encounters.Roll(member, true, EncounterFacts());
        (_clearSeams, Clearing) = MakeClearing();
        Fauna = new Fauna(FaunaState, _roster, World, game.EncounterTables, Conjured, Encounters, EncounterState, Fight.Damage,
            _random, encounterSeams, new WalkFaunaSeams(Clearing));
        Purges = WireThePurges(Conjured);

        // The rules' parts, the props, the rest and the late seams.
        var objectMoves = WireTheRulesParts(lineSeams, Party);
        Loose = new LooseObjects(World, () => (ItemObjects.Objects.First, ItemObjects.Objects.End), _mover.PushList, objectMoves);
        WireProps(game, deedSeams);
        WireItemTexts(game.Texts);
        PartyRest = StartRest(game, Party);
        _upkeep = UpkeepOf(game, Party);
        WireLateSeams(_frameSteps, npcSeams, targets, nav);
        SetUpSegmentsAndRiding(game, deedSeams, _frameSteps);
        moves.SeatRiders = SeatRiders;
        moves.Rotate = _partySeams.Rotate = (slot, heading) =>
            creatureTurning.Rotate(slot, heading, _frameMs, Simulation.UpdateFrequency, Steered);
        _partySeams.Ships = new ShipTurning(_roster, World,
            new WalkShipSeams(World, moves.TurningMover, _mover.PushList, () => Items.ObjectExtensions));
        _creatureSeams.Attachments = ItemObjects.Attachments;
        _creatureSeams.ClearAttackQueue = mon => Fight.Queue.RemoveCreature(mon, all: true, FightSeams);
        _creatureSeams.BubblesRule = Bubbles;
        _creatureSeams.Speaking = mon => Speech.TalkBit(mon) == SpeechQueue.Playing;
        WalkPartyWiring.Wire(_partySeams, memberSeams, new PartyWiringParts(_roster, World, moves.Pusher, Fight.Damage, Deeds.Sheet,
            Party, ItemObjects, game.ItemKinds, Inventory, Requests, Simulation, () => _frameMs, game.Spoke, Pulls(game, objectMoves),
            Seating, Messages, objectMoves, _mover.PushList));
        // The latches come after the clicks, so the clicks get their latch hook.
        WithLatches(memberSeams);
        LoadView(CameraMan);
    }
}
