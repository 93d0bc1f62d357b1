using System.Diagnostics.CodeAnalysis;
using System.Linq;
using QUAVIRA.Content.Maps;
using QUAVIRA.Content.Textures;
using QUAVIRA.Core;
using QUAVIRA.Core.Automap;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Content.Scenes;
using QUAVIRA.Content.Journal;
using QUAVIRA.Content.Saves;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.Interface;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Text;
using QUAVIRA.Game;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

/// <summary>Plays a started game one frame at a time</summary>
public sealed partial class WalkGame
{
    private const byte WalkCursor = 1; // the frame state every output carries: waiting for input

    public IReadOnlyList<(uint Frame, int X, int Y)> EffectsAt { get; init; }
        = Array.Empty<(uint, int, int)>(); // tests fire spells at given mouse spots

    public List<string> TownAsked { get; } = new();

    /// <summary>The cues ordered since the last frame's output.</summary>
    public SoundCues Sounds { get; } = new();

    private readonly SoundFrameBuffer _soundFrame = new(); // a repeated cue keeps its serial so the host does not replay it

    /// <summary>The cues the last frame returned, as the host was given them.</summary>
    public SoundCue[] LastSounds { get; private set; } = Array.Empty<SoundCue>();

    /// <summary>The modes, messages, and panels the last world frame's overlay had.</summary>
    public WalkOverlay LastOverlay { get; private set; } = WalkOverlay.Empty;

    private readonly SaveLoadState _saveState = new(); // the save/load dialog's state rides across frames

    // The runner keeps its own screen canvases.
    private readonly ScreenFrameBuffer _requestFrame = new(160, 4096);
    private readonly ScreenFrameBuffer _sheetFrame = new(160, 4096);
    private readonly JournalState _journalState = new(); // the working journal pages

    /// <summary>The tunes the run ordered — the testers read it; the host receives it each frame.</summary>
    public MusicSession Music { get; set; } = new MusicSession(_ => 0, true);

    private WalkWorld _world;
    private HashSet<int> _deadAtStart;
    private StartingGame _start;
    private WalkStart _walkStart;
    private RuleOptions? _options;
    private readonly TownGame? _home;
    private bool _atHome;
    private WorkingFiles? _ownFolder;
    private (int X, int Y) _hostMotion;
    private const int SpecialBall = 6; // the special-operation hand mode button
    private uint _pointerTarget;
    private int _homeTown;
    private SaveLoadScreen? _saveLoad;
    private ButtonRequest? _question;
    private Action<int>? _answered;
    private WalkInterface? _interface;
    private WalkSheet? _sheet;
    private Action? _sheetClosed;
    private WalkWorld? _mapped;
    private JournalFiles? _journalFiles;
    private LevelUpRules? _levelUpRules;
    private bool _optionsAsked;
    private bool _loadWaits;
    private const int LoadingText = 5031;

    public WalkGame(WalkStart start)
    {
        _start = start.Game;
        _walkStart = start;
        UseWorld(Built(new WalkWorld(start.Game, start.Level), start), start);

        _levelSegment = start.Save?.Segment;
    }

    private WalkScene _scene;

    [MemberNotNull(nameof(_world), nameof(_deadAtStart), nameof(_scene))]
    private void UseWorld(WalkWorld world, WalkStart start)
    {
        _world = world;
        _interface = null;
        _sheet = null;
        // Creatures already dead when the world is taken are recorded so FightSummary counts only
        // those that fall during the run.
        _deadAtStart = Enumerable
            .Range(0, world.Creatures.Count)
            .Where(s => world.Creatures[s].DeathState != 0)
            .ToHashSet();
        _scene = new(world, start);
    }

    /// <summary>Starts the game with the party entering the level from a town.</summary>
    public WalkGame(WalkStart start, EntryPlace entry, TownGame? home = null) : this(start)
    {
        _home = home;
        ShareTheTownsMessages();
        if (!_world.EnterFromTown(entry))
        {
            TownAsked.Add("no room for the party at the entry");
        }

        // UseWorld runs again after the party is placed, so the dead set and the scene are taken
        // from the world as entered.
        UseWorld(_world, start);
    }

    /// <summary>The level's models in model-file order.</summary>
    public IReadOnlyList<string> ModelNames => _scene.ModelNames;

    /// <summary>The bsp models of the level.</summary>
    public IReadOnlyList<string> BspNames => _scene.BspNames;

    public WalkScene Scene => _scene;

    /// <summary>The switches now on, in switch-row order.</summary>
    public IReadOnlyList<int> SwitchesOn
    {
        get
        {
            var events = _world.Events;
            if (events == null)
            {
                return [];
            }

            // The first row is never counted.
            var on = new List<int>(Enumerable
                .Range(1, events.World.Switches.Length - 1)
                .Where(n => events.World.Switches[n].On != 0));
            return [.. on];
        }
    }

    /// <summary>What the scripted fight fed into the output, for the tests.</summary>
    public string FightSummary
    {
        get
        {
            var party = string.Join(",", _world.World.Party
                .Select(m => $"{m}:{_world.Creatures[m].HitPoints}"));
            // Slots from 6 up are the creatures; Math.Max keeps the range empty when there are
            // fewer than six.
            var fallen = Enumerable.Range(6,
                    Math.Max(0, _world.Creatures.Count - 6))
                .Where(s => _world.Creatures[s].DeathState != 0 && !_deadAtStart.Contains(s));
            int lines = _world.Messages?.Sent.Count ?? 0;
            return $"fight lines {_world.Log.Reports.Count}; message lines {lines}; " +
                   $"members' hit points {party}; creatures fallen {string.Join(",", fallen)}";
        }
    }

    /// <summary>Arms the steered member with a bow he carries.</summary>
    public bool ArmWithBow(int arrows)
    {
        var (slot, _) = _world.Inventory.ArmWithBow(_world.Steered, arrows);
        return slot > 0;
    }

    /// <summary>Gets the steered member's hand into cast mode for the nth spell the start wrote out.</summary>
    public bool ReadySpell(int row)
    {
        if (row < 0 || row >= _start.Spells.Count)
        {
            return false;
        }
        // Mode 16 is cast mode; ReadyData then holds the spell's row, which ReadiedItem reads
        // back.
        _world.ReadyModes[_world.Steered] = 16;
        _world.ReadyData[_world.Steered] = row;
        return true;
    }

    /// <summary>The items made and lying, the traps, the steered member's pack and the spell effects.</summary>
    public string ItemSummary
    {
        get
        {
            var made = _world.ItemObjects.Made.ToArray();
            int traps = _world.Items.Traps.Count(t => t.State == 0);
            string pack = _world.Inventory.Members[_world.Steered] is { } m
                ? string.Join(",", m.Items.Where(i => i.Id != 0).Select(i => $"{i.Id}x{i.Charges}"))
                : "";
            return $"items made and lying: {made.Length} ({string.Join(" ", made.Select(i => $"{i.Kind}@{i.Slot}/pick {_scene.MadeItemPick(i.Slot)}"))}); " +
                   $"on the world list: {_world.Items.World.List.Count(s => s >= 0)}; " +
                   $"traps open {traps} of {_world.Items.Traps.Count}; steered pack {pack}\n" +
                   $"spell effects made {_world.Effects.Made}, live {Enumerable.Range(0, 0x20).Count(s => _world.Effects.Table[s] != null)}; " +
                   $"spells landed {_world.Effects.Seams.Landed}; " +
                   $"bubble sets made {_world.Effects.Seams.BubbleSetsMade}, plasma bitmaps made {_world.Effects.Seams.PlasmasMade}, chain lightning started {_world.Effects.Seams.ChainsStarted}";
        }
    }

    /// <summary>The NPCs' talk state: who's got a script and what's happened.</summary>
    public string NpcSummary
    {
        get
        {
            var npcs = _world.Npcs;
            var active = string.Join(",", npcs.Active.Select(s => $"{s}:{_world.Creatures[s].Species}"));
            return $"NPCs with a script {npcs.Active.Count} ({active}); NPC scripts read {_start.NpcScripts.Count(s => s.Code.Length > 0)}, guildmasters' {_start.GuildScripts.Count(s => s.Code.Length > 0)}; " +
                   $"lines said {npcs.Said}; answers waiting {npcs.Replies?.Answers.Count ?? 0}; trades {npcs.Trades}; messages queued {npcs.Messages.Queue.Count}; scripts stopped {npcs.Faults.Count}" +
                   $"{string.Concat(npcs.Faults.Select(f => $" [{f.Npc}: {f.Text}]"))}";
        }
    }

    /// <summary>The pick that went into each frame, so the same run can be asked again.</summary>
    public Func<uint, uint>? RecordedPick { get; init; }
    public WalkWorld World => _world;
    public StartingGame Start => _start;
    public SaveGame? StartSave => _walkStart.Save;
    public RuleOptions? Options { get => _options; set => UseOptions(value); }

    private WalkWorld Optioned(WalkWorld world)
    {
        // Every world the game builds takes its mouse motion from the host through here.
        world.MouseMotion = TakeHostMotion;
        if (_options is { } rules)
        {
            world.UseOptions(rules);
        }
        return world;
    }

    /// <summary>The loop's driver: a frame per exchange until the exit button is pressed.</summary>
    public void Main(FrameInput first, IFrameExchange exchange)
    {
        var input = first;
        // The exit button is checked on the input before its frame, so the input that carries it
        // is never run as a frame.
        while (!((WalkButtons)input.PressedButtons).HasFlag(WalkButtons.CloseWindow))
        {
            var output = Frame(input);
            input = exchange.Exchange(output);
        }
    }

    /// <summary>The town screen the game is showing, if any.</summary>
    public TownScreen? Town => _town;
    /// <summary>Called with the new world each time the party enters a level — the host re-points its picking at it.</summary>
    public Action<WalkWorld>? WorldEntered { get; set; }
    public void SkipTown() => _town = null;

    public FrameOutput Frame(FrameInput input)
    {
        FrameOutput output = default;
        WithMusic(input.ElapsedMilliseconds, () => output = FrameOf(input), true);
        // FrameOf runs first, so the cues the world and the hosted town filed during this frame go
        // out with this frame.
        Array.ForEach(_world.SoundCues.Take(), Sounds.Add); // the world's cues filed since the last frame
        Array.ForEach(_home?.Sounds.Take() ?? [], Sounds.Add);
        LastSounds = Sounds.Take();
        LastMusic = Music.Take(); // the tune the last frame ordered, as the host received it
        // Each distinct cue rides out once, so the host does not start a repeated one again.
        return output with { Sounds = _soundFrame.Frame(LastSounds), Music = LastMusic };
    }

    private FrameOutput FrameOf(FrameInput input)
    {
        // While a screen is up the held keys are read here, because the world frame, which
        // otherwise reads them, does not run.
        ScreenLoopKeys(input.Commands);
        // The order of these checks fixes which screen wins. Save/load is above a question, a
        // question above the hosted town, the town screens above the sheet, and the world runs
        // only when none shows.
        if (_saveLoad is { } screen)
        {
            return SaveLoadFrame(screen, input);
        }
        if (_question is { } question)
        {
            return QuestionFrame(question, input);
        }
        if (_home is { } home && _atHome)
        {
            return HomeFrame(home, input);
        }
        if (_town is { } town)
        {
            return TownFrame(town, input);
        }
        if (_sheet is { } sheet)
        {
            return sheet.Rising is { } rising ? RisingFrame(sheet, rising, input) : SheetFrame(sheet, input);
        }

        AttachMap();
        // While a loading screen waits, the world does not turn. The scene is still built, and the
        // frame carries hash 0.
        var frame = _loadWaits ? new FrameOutput(input.FrameNumber, 0, WalkCursor, _scene.Build(_clockMs)) : WorldFrame(input);
        // Leaving the dungeon: a hosted town takes the party back; otherwise the decoded town's screens open.
        var deed = _world.Events?.DeedState;

        // Game state 14 is the leaving state. Setting it to 2 after handing the party over keeps
        // this branch from running again on the next frame.
        if (deed != null && deed.GameState == 14)
        {
            if (_home != null)
            {
                ReturnHome(deed.TownNumber, 14);
                deed.GameState = 2;
            }
            else if (_walkStart.Town is { } content)
            {
                PutMapAway();
                EnterTown(content, deed);
            }
        }

        return ChangeSegmentIfAsked(frame);
    }

    /// <summary>The backing folder: the hosted town's, or one made from the save the game was launched with.</summary>
    public WorkingFiles Folder => _home?.Folder ?? (_ownFolder ??=
        _walkStart.SaveBytes.Length > 0 ? WorkingFiles.FromSave(_walkStart.SaveBytes.ToArray()) : WorkingFiles.Empty);

    /// <summary>The town whose roster and files the game uses; a start from a save restores its copies.</summary>
    public TownGame? Home
    {
        get => _home;
        init
        {
            _home = value;
            ShareTheTownsMessages();
            if (value is { } town && _walkStart.SaveBytes.Length > 0)
            {
                RestoreHome(town, _walkStart.SaveBytes.ToArray());
            }
        }
    }

    /// <summary>The level data a segment file carries (null when there is none).</summary>
    private LevelSegment? SegmentOf(int spoke) =>
        Folder.Segment(spoke) is { } bytes ? SegmentReader.Parse(bytes) : null;

    public bool AtHome => _atHome;

    /// <summary>The party as a save's per-member record blobs, in member order — for feeding a town hosted by the runner.</summary>
    public IReadOnlyList<byte[]> PartyRecords() => WalkSave.PartyRecords(_world, _walkStart.Save);

    /// <summary>Goes back to the hosted town: the world's files are written and the party handed over.</summary>
    private void ReturnHome(int town, int state)
    {
        // Journals are closed, not flushed, because the party is leaving the level.
        PutAway(leaving: true);
        if (_levelSegment != null)
        {
            // The segment is written under the spoke being left, before the world file.
            Folder.WriteSegment(_start.Spoke, SegmentWriter.Write(LevelArchive.Segment(_world, _levelSegment)));
        }
        Folder.WriteWorld(_world);
        var records = PartyRecords();
        // The party records are read before _atHome switches, while _world is still the level's
        // world.
        _home!.Return(records, town, state, _world.RandomSeed);
        _atHome = true;
        _interface = null;
        _sheet = null;
    }

    private bool InWorld => _town == null && !_atHome;

    private void LeaveHome(TownGame home, int spoke, EntryPlace entry)
    {
        var before = _world;
        // The level is built from the folder's clock, states, mind bits, portals and NPC status,
        // so the world the party left carries on. home.Leave only runs after this start is made.
        var walk = NewGameWorld.Start(home.Files, home.Party, home.Roster, spoke, Folder.WorldClock,
            home.Random.Seed, SegmentOf(spoke), Folder.WorldStates, Folder.MindBits, Folder.Portals, Folder.NpcStatus);
        home.Leave();
        _atHome = false;
        _walkStart = walk;
        _start = walk.Game;
        _levelSegment = walk.Save?.Segment;
        var world = Built(NewWorld(walk.Game with { FollowsAnotherWorld = true }, walk.Level), walk);
        if (!world.EnterFromTown(entry))
        {
            TownAsked.Add("no room for the party at the entry");
        }
        world.KeepAcrossTheLoad(before);
        UseWorld(world, walk);
        WorldEntered?.Invoke(_world);
    }

    /// <summary>Opens the decoded town's screens on the game's next frame.</summary>
    public bool VisitTown(int town)
    {
        // The uint cast rejects negative towns along with 3 and up, so only towns 0 to 2 open.
        if (_walkStart.Town is not { } content || (uint)town >= 3)
        {
            return false;
        }
        _townView ??= new TownView(content.Tables.StartFrame);
        _town = Hub(content, town);
        return true;
    }

    private TownScreen? _town;
    private QUAVIRA.Core.Screens.TownView? _townView;
    private const int SpellNames = 9000; // the spell-name strings start at string 9000
    private uint _clockMs; // counts the frames' milliseconds
    private LevelSegment? _levelSegment; // the loaded segment/save's copy of the object list
    private LevelSegment? _written; // the dungeon's written segment, kept for re-entering from the town

    private void EnterTown(QUAVIRA.Runner.Screens.TownContent content, EventDeedState deed)
    {
        if (_levelSegment is { } levelSegment)
        {
            // The segment is written and parsed back, so _written holds the object list as it was
            // on leaving rather than the live one.
            _written = SegmentReader.Parse(SegmentWriter.Write(LevelArchive.Segment(_world, levelSegment)));
        }
        deed.GameState = 2;
        _townView ??= new TownView(content.Tables.StartFrame);
        _homeTown = deed.TownNumber;
        _town = Hub(content, deed.TownNumber);
    }

    /// <summary>One town screen frame.</summary>
    private FrameOutput TownFrame(TownScreen town, FrameInput input)
    {
        town.Turn(input);
        var hub = town.Hub;
        var hash = new Fnv1a64(); // changes exactly when the screen's matter does — the host need not replace an unchanged one
        hash.Add(input.FrameNumber);
        hash.Add((uint)hub.Town);
        hash.Add((uint)hub.View.Frame);
        hash.Add((uint)hub.Stage);
        hash.Add((uint)hub.Selected);
        hash.Add((uint)hub.PointerKind);
        hash.Add((uint)hub.Redraws);
        var output = new FrameOutput(input.FrameNumber, hash.Value, WalkCursor, default)
        {
            Screen = town.Frame(),
        };
        // A town that exited adds nothing to TownAsked.
        if (hub.Stage == QUAVIRA.Core.Screens.GameStage.MainMenu)
        {
            return output;
        }
        TownAsked.AddRange(town.Asked);
        var content = _walkStart.Town!;
        var (level, entryPlace) = QUAVIRA.Core.Screens.TownGates.Leads(hub.Town, hub.SpokeEntry, _start.Spoke);
        // Only an ending that leads back to this game's spoke takes the party into the dungeon.
        if (hub.Stage == QUAVIRA.Core.Screens.GameStage.World && level == _start.Spoke)
        {
            _town = null;
            EnterWorld(QUAVIRA.Core.Screens.TownGates.Place(level, entryPlace, default));
            return output;
        }
        if (hub.Stage == QUAVIRA.Core.Screens.GameStage.LoadGame)
        {
            OpenSaveLoad(restore: true, s =>
            {
                if (s.Result == 0 && s.Chosen >= 0 && SaveFolder?.Read(s.Chosen) is { } saved)
                {
                    _town = null;
                    LoadSaved(saved);
                }
                else
                {
                    // When nothing is loaded, the town screen starts again from a new hub.
                    _town = Hub(content, hub.Town);
                }
            });
            return output;
        }
        TownAsked.Add(hub.Stage == QUAVIRA.Core.Screens.GameStage.World ? $"level {level}, entry {entryPlace}" : $"stage {hub.Stage}");
        // Any other stage is noted in TownAsked, and the town restarts.
        _town = Hub(content, hub.Town);
        return output;
    }

    /// <summary>Takes the party into a level: from the written segment when coming back from the town, otherwise placed at the entry.</summary>
    private void EnterWorld(EntryPlace entry)
    {
        var before = _world;
        WalkStart walk;
        // Returning from the town rebuilds the level from the save brought up to date with the
        // written segment. Without a written segment, a save or a reload, the level is placed
        // fresh at the entry.
        if (_written is { } restored && _walkStart.Save is { } save && _walkStart.Reload is { } reload)
        {
            walk = FromTown(reload, save, restored, before);
        }
        else
        {
            walk = LevelLoader.Placed(_walkStart, [entry.X, entry.Y, entry.Z, entry.Direction]);
        }
        _levelSegment = walk.Save?.Segment ?? _levelSegment;
        // The seed continues from the world being left rather than from the save, so the random
        // stream does not restart.
        var world = Built(NewWorld(walk.Game with { RandomSeed = before.RandomSeed, FollowsAnotherWorld = true }, walk.Level), walk);
        // Only the restored path still needs placing at the entry; the fresh path was placed by
        // LevelLoader.Placed.
        if (_written != null && !world.EnterFromTown(entry))
        {
            TownAsked.Add("no room for the party at the entry");
        }
        // The written segment is used once; a later trip to the town writes a new one.
        _written = null;
        world.Simulation.Clock.SetSeconds(before.Simulation.Clock.Seconds); // the world's clock continues
        world.KeepAcrossTheLoad(before);
        UseWorld(world, walk);
        WorldEntered?.Invoke(_world);
    }

    /// <summary>The save the game was started from, brought up to the world the party left: the written segment,
    /// the world states, the fountain timers and the clock; the camera and hands start fresh.</summary>
    private static WalkStart FromTown(Func<SaveGame, WalkStart> reload, SaveGame save,
        LevelSegment segment, WalkWorld before)
    {
        var steered = save.PartySlots[0];
        // The camera, the ready data and the camera rotations go back to zeros and every hand mode
        // to 21. The first party slot is both steered and camera man.
        var fresh = save with
        {
            Segment = segment,
            WorldStates = before.Events?.World.States.All ?? save.WorldStates,
            FountainTimers = before.Fountains.Count > 0
                ? [.. before.Fountains.SelectMany(f => f.Timer)] : save.FountainTimers,
            WorldClockSeconds = before.Simulation.Clock.Seconds,
            Steered = steered,
            CameraMan = steered,
            CameraRotation = new Vec3[save.CameraRotation.Count],
            OwnCamera = false,
            ReadyModes = Enumerable.Repeat(21, save.ReadyModes.Count).ToArray(),
            ReadyData = new int[save.ReadyData.Count]
        };
        var walk = reload(fresh);
        // RestoredFromSave is cleared so the members come in as from the town rather than as a
        // restored save.
        return walk with { Game = walk.Game with { Members = walk.Game.Members.Select(m => m.FromTown()).ToArray(), RestoredFromSave = false } };
    }

    /// <summary>The mouse motion the host sent since the world last asked.</summary>
    private (int X, int Y) TakeHostMotion()
    {
        var motion = _hostMotion;
        // The motion is taken once; a second read in the same frame gets none.
        _hostMotion = default;
        return motion;
    }

    /// <summary>One world frame: returns the frame's output and leaves everything ready for the next frame.</summary>
    private FrameOutput WorldFrame(FrameInput input)
    {
        _clockMs += input.ElapsedMilliseconds;
        _hostMotion = ((int)input.MouseMoveX, (int)input.MouseMoveY);
        var buttons = (WalkButtons)input.PressedButtons;

        // A recorded pick replaces the host's picking, so a replay sees the same target on each
        // frame number.
        uint target = RecordedPick is { } pick ? pick(input.FrameNumber) : _scene.TagOf(input.PickedObjectId);
        _pointerTarget = target;
        _world.Controls.SafeModeOverride = input.SafeModeOverride;
        // While the arrows tilt, only the interface turns; the world loop does not run this frame.
        if (Interface.Screen.Arrows.Tilting != null)
        {
            Interface.TiltTurn(PointerOf(input, buttons), (int)input.ElapsedMilliseconds);
        }
        else
        {
            WorldLoopTurn(input, buttons, target);
        }
        // The wipe check runs after the turn, so a blow landed this frame opens the question at
        // once.
        if (_world.CheckPartyWipe((int)input.ElapsedMilliseconds))
        {
            WipedOut();
        }

        foreach (var (_, mapX, mapY) in EffectsAt.Where(e => e.Frame == input.FrameNumber))
        {
            _world.StartEffectAtNearest(mapX, mapY);
        }

        // The hash is taken from the overlay built this frame, so the shown lines and panels are
        // part of the replay check.
        var overlay = Overlay();
        var hash = Hash(input, overlay);
        LastOverlay = overlay;
        return new FrameOutput(input.FrameNumber, hash, WalkCursor, _scene.Build(_clockMs));
    }

    /// <summary>What a member's hand is readied with: a spell's name for cast mode, the item kind's name for a missile ready.</summary>
    private string ReadiedItem(int slot)
    {
        if (_world.ReadyModes[slot] == 16)
        {
            int row = _world.ReadyData[slot];
            if (row < 0 || row >= _start.Spells.Count || _start.Texts is not { } texts)
            {
                return $"spell row {row}";
            }
            // Spell names start at 9000 with id 1, so a spell of id 3 reads string 9002.
            return "spell " + texts.Strings.Text(SpellNames + (int)_start.Spells[row].Id - 1);
        }
        var member = _world.ReadyModes[slot] is 17 or 31
            ? _world.Inventory.Members[slot] : null;
        // The uint cast also rejects a negative item index. Only modes 17 and 31 keep an item
        // index in ReadyData.
        if (member == null || (uint)_world.ReadyData[slot] >= (uint)member.Items.Length)
        {
            return string.Empty;
        }
        short kind = member.Items[_world.ReadyData[slot]].Id;
        var names = _start.Texts?.KindNames;
        return names != null && kind < names.Count ? names[kind] : $"item {kind}";
    }

    /// <summary>The overlay of the world frame: the message window, the member panels, the interface's elements, the pointer and the parchment values.</summary>
    public WalkOverlay Overlay()
    {
        var names = _start.Texts?.MemberNames;
        var panels = _world.World.Party.Select(slot =>
        {
            var creature = _world.Creatures[slot];
            var name = (names != null && slot < names.Count ? names[slot] : null) ?? $"member {slot}";
            var record = _world.Inventory.Members[slot];
            return Values.Member(new MemberPanel(
                name, creature.HitPoints, creature.MaxHitPoints,
                _world.ReadyModes[slot] == 21, slot == _world.Steered,
                ReadiedItem(slot))
            {
                Portrait = record?.Portrait ?? -1,
                Mana = record == null ? 0 : Enumerable.Range(0, record.Mana.Length).Sum(s => record.Mana[s]),
                MaxMana = record == null ? 0 : record.MaxMana.Sum(m => m)
            } with { Slot = slot }, slot, _clockMs);
        }).ToArray();
        var (_, choices) = _world.Npcs.Choices();
        // A dialog size of 1 shows 10 lines, 2 shows 6, and any other size shows 4.
        int dialogLines = Interface.Screen.DialogSize switch { 1 => 10, 2 => 6, _ => 4 };
        int selected = Interface.Screen.SelectedBall;
        int steered = Interface.Screen.Steered;
        return new WalkOverlay(
            _world.Messages?.Window(Interface.Screen.Drag.FirstLine, dialogLines) ?? Array.Empty<string>(),
            panels,
            choices.Count > 0 ? choices : null)
        {
            LineParts = _world.Messages?.WindowParts(Interface.Screen.Drag.FirstLine, dialogLines) ?? Array.Empty<IReadOnlyList<(byte, string)>>(),
            Messages = _world.Messages?.WindowMessages(Interface.Screen.Drag.FirstLine, dialogLines) ?? Array.Empty<IReadOnlyList<(byte, string)>>(),
            Interface = Interface.Screen.Layout.Elements
                .Select(e => new OverlayElement(
                    e.Area.Left, e.Area.Top, e.Area.Right, e.Area.Bottom, e.Text, e.Pressed)
                {
                    Command = e.Command == 0 ? "Text" : ((WorldCommand)e.Command).ToString(),
                    Argument = e.Argument,
                    Kind = e.Kind.ToString(),
                    Selected = e.Command == 2 && e.Argument == selected,
                    // The special-operation button shows its member's mode.
                    Variant = e.Command == 2 && e.Argument == SpecialBall
                        ? Interface.Modes.SpecialOperation[steered] : e.Variant
                }).ToArray(),
            Pointer = WorldPointer().ToString(),
            // The interface panel's parchment rows for the steered member.
            Values = Values.Parchment(
                steered,
                Interface.Screen.OffView ? 0 : _pointerTarget,
                Interface.Screen.Trap,
                RosterTag()),
            DialogWindow = Interface.Screen.DialogSize,
        };
    }

    // The parchment values, as the steered member, on the world running this frame.
    private WorldValues? _values;
    private WalkWorld? _valuesWorld;
    private WorldValues Values
    {
        get
        {
            // WorldValues is built over one world, so a replaced world gets a new one on the next
            // read.
            if (_values == null || !ReferenceEquals(_valuesWorld, _world))
            {
                var values = new WorldValues(_world, _start, m => Interface.Modes.SpecialOperation[m])
                {
                    Map = (_walkStart.MapFile, _walkStart.MapPictures),
                    Rising = m => _sheet?.Rising is { } screen && screen.Member == m ? screen.Record : null,
                };
                (_values, _valuesWorld) = (values, _world);
            }
            return _values;
        }
    }

    private static ScreenPointer PointerOf(FrameInput input, WalkButtons buttons)
    {
        // The host's pointer bits are the screens' own.
        var pointer = (ScreenButtons)input.Pointer;
        // The use key is a left click: the button goes down and is held.
        if (buttons.HasFlag(WalkButtons.Use))
        {
            pointer |= ScreenButtons.LeftPressed | ScreenButtons.LeftHeld;
        }
        return new ScreenPointer((int)input.MouseX, (int)input.MouseY, pointer);
    }

    /// <summary>The world's interface, made on first use.</summary>
    public WalkInterface Interface => _interface ??= Interfaced(new WalkInterface(_world, _start, new ClassicWorldLayout(_start.Texts?.PanelFont ?? FontMetrics.None, _start.Texts?.NewWordFont))
    {
        SheetOpened = OpenSheet,
        Options = new GameOptions(this),
    });

    private WalkInterface Interfaced(WalkInterface ui)
    {
        // The world looks up interface fields through this layout. Each new interface wires the
        // world it was made on.
        _world.InterfaceFieldAt = (x, y) => ui.Screen.Layout.FieldAt(x, y);
        ui.PointerFacts = new WalkPointerFacts(_world, _start.Spells, ui.Modes);
        return ui;
    }

    /// <summary>Where the save/load screen gets its folder (null outside the runner).</summary>
    public ISaveFolder? SaveFolder { get; set; }
    /// <summary>The screen the save/load menu is showing, if any.</summary>
    public SaveLoadScreen? SaveLoad => _saveLoad;
    /// <summary>The button question on screen, if any.</summary>
    public ButtonRequest? Question => _question;

    /// <summary>Called with the loaded world when the runner restores a save.</summary>
    public Action<WalkWorld>? GameLoaded { get; set; }

    private SaveLoadTexts Texts => _start.Texts is { } t
        ? SaveLoadTexts.From(t.Strings)
        : new SaveLoadTexts("", "", "", ["", "", "", ""], Enumerable.Repeat("", 12).ToArray());

    private void OpenSaveLoad(bool restore, Action<SaveLoadScreen> closed)
    {
        var seams = new WalkSave(SaveFolder, Texts, SaveFileNow);
        _saveLoad = new SaveLoadScreen(restore, _saveState, seams,
            new ClassicSaveLoadLayout(), new ClassicRequestLayout(), Texts, Sounds);
        _saveLoadClosed = closed;
    }

    private Action<SaveLoadScreen>? _saveLoadClosed;

    /// <summary>Opens the save/load screen over the world; refused while another screen shows or saving is not possible.</summary>
    public bool OpenSaveLoadScreen(bool restore)
    {
        // Loading is allowed anywhere; saving needs CanSave as well.
        if (_saveLoad != null || _question != null || _sheet != null || (!restore && !CanSave))
        {
            return false;
        }
        OpenSaveLoad(restore, s =>
        {
            if (restore && s.Result == 0 && s.Chosen >= 0 && SaveFolder?.Read(s.Chosen) is { } saved)
            {
                _town = null;
                LoadSaved(saved);
            }
        });
        return true;
    }
    private FrameOutput SaveLoadFrame(SaveLoadScreen screen, FrameInput input)
    {
        int elapsed = (int)input.ElapsedMilliseconds;
        // A screen that wants a world frame gets a status turn and a clock advance. Otherwise the
        // world is only pumped. Nothing turns while the party is in a town.
        if (screen.WorldFrameDue && InWorld)
        {
            _clockMs += input.ElapsedMilliseconds;
            _world.StatusTurn(elapsed, Interface.Screen.Steered);
        }
        else if (InWorld)
        {
            _world.Pump(elapsed);
        }
        screen.Turn(PointerOf(input, (WalkButtons)input.PressedButtons), elapsed, Typed(input));
        if (screen.Closed)
        {
            _saveLoad = null;
            // The continuation is cleared before it runs, so one that opens another save/load
            // screen keeps its own continuation.
            var closed = _saveLoadClosed;
            _saveLoadClosed = null;
            closed?.Invoke(screen);
        }
        // A question, the description prompt, or the save/load page itself.
        var asking = screen.Question != null;
        ScreenFrame frame;
        if (asking)
        {
            // The closed screen still draws its last frame here, since screen is kept after
            // _saveLoad is cleared.
            frame = _requestFrame.Frame(ScreenKind.Request, 0, screen.State.Slot, screen.Question!.Layout.Elements);
        }
        else if (screen.Description is { } description)
        {
            frame = _requestFrame.Frame(ScreenKind.Request, 1, screen.State.Slot, description.Layout.Elements);
        }
        else
        {
            frame = _requestFrame.Frame(ScreenKind.SaveLoad, screen.Restore ? 1 : 0, screen.State.Slot, screen.Layout.Elements);
        }
        return new FrameOutput(input.FrameNumber, 0, WalkCursor,
            InWorld ? _scene.Build(_clockMs) : default) // the world scene stays under the screen
        {
            Screen = frame,
        };
    }
    private FrameOutput QuestionFrame(ButtonRequest question, FrameInput input)
    {
        _world.Pump((int)input.ElapsedMilliseconds);
        question.Turn(PointerOf(input, (WalkButtons)input.PressedButtons), (int)input.ElapsedMilliseconds);
        if (question.Closed)
        {
            _question = null;
            // Cleared before the call, so an answer that asks a new question is not wiped out
            // afterwards.
            var callback = _answered;
            _answered = null;
            callback?.Invoke(question.Answer);
        }
        return new FrameOutput(input.FrameNumber, 0, WalkCursor, _scene.Build(_clockMs))
        {
            Screen = _requestFrame.Frame(ScreenKind.Request, 0, 0, question.Layout.Elements)
        };
    }

    /// <summary>Takes the party back to where it was saved: reads the save, builds the saved level's world, and restores the hosted town's copies.</summary>
    private void LoadSaved(byte[] bytes)
    {
        if (_walkStart.Reload is not { } reload)
        {
            TownAsked.Add("load without the game's files");
            return;
        }
        var save = SaveGameReader.Parse(bytes);
        var before = _world;
        var fromSeed = before.RandomSeed;
        var walk = reload(save);
        // The host's copy follows the loaded game so a second load reads the files that are current.
        _walkStart = walk with { SaveBytes = bytes };
        // The own folder is rebuilt from the loaded bytes on its next use, so later reads and
        // writes go to the loaded game's files.
        _ownFolder = null;
        // The seed is carried from the current world, not the save.
        _start = walk.Game with { RandomSeed = fromSeed, FollowsAnotherWorld = true };
        var world = Built(NewWorld(_start, walk.Level), _walkStart);
        _levelSegment = walk.Save?.Segment ?? save.Segment;
        // A stale town snapshot must not later replace the loaded level.
        _written = null;
        _atHome = false;
        if (_home is { } home)
        {
            RestoreHome(home, bytes);
        }
        // The carried-over state is taken before UseWorld replaces _world, while before is still
        // the old world.
        world.KeepAcrossTheLoad(before);
        UseWorld(world, _walkStart);
        GameLoaded?.Invoke(_world);
    }

    private static byte[] Typed(FrameInput input) => input.Typed.ToArray();
    private TownScreen Hub(TownContent content, int town) => new(
        content,
        town,
        _townView!,
        new WalkTownParty(_world, _start, Folder.Files.Warship != 0),
        sounds: Sounds)
    {
        Requests = (question, yes) => new GameOptions(this).Ask(question, answer => yes(answer != 0)),
    };

    /// <summary>The parchment sheet the game has open.</summary>
    public WalkSheet? Sheet => _sheet;
    /// <summary>Puts the sheet away and fires its caller's continuation.</summary>
    public void CloseSheet()
    {
        if (_sheet is null) return;
        _sheet = null;
        // Cleared before the call, so a continuation that opens another sheet keeps its own
        // continuation.
        var callback = _sheetClosed;
        _sheetClosed = null;
        callback?.Invoke();
    }
    /// <summary>Opens the sheet at the chosen book.</summary>
    public void OpenSheet(int member, SheetBook book) => OpenSheet(member, (int)book);

    /// <summary>A world frame under a screen: the clock and status turn, and the scene is built.</summary>
    public FrameOutput ScreenWorldFrame(FrameInput input)
    {
        _clockMs += input.ElapsedMilliseconds;
        WithMusic(input.ElapsedMilliseconds, () => _world.StatusTurn(
            (int)input.ElapsedMilliseconds, Interface.Screen.Steered));
        return new FrameOutput(input.FrameNumber, 0, WalkCursor, _scene.Build(_clockMs));
    }

    /// <summary>Pumps the world behind a screen the given number of times.</summary>
    public void ScreenTurns(int turns, uint ms)
    {
        for (int n = 0; n < turns; n++)
        {
            WithMusic(ms, () => _world.Pump((int)ms));
        }
    }

    private void OpenSheet(int member, int book, System.Action? closed = null)
    {
        _sheet = new WalkSheet(_world, _start,
            new ClassicSheetLayout(_start.Texts?.SpellMask, _start.Texts?.PanelFont ?? FontMetrics.None), member, (SheetBook)book,
            JournalSetupOf(), LevelUpRulesOf)
        {
            Warning = text => new GameOptions(this).Ask(text, _ => { })
        };
        _sheetClosed = closed;
    }

    /// <summary>One sheet frame: the sheet's rules over the input this frame carried.</summary>
    private FrameOutput SheetFrame(WalkSheet sheet, FrameInput input)
    {
        _clockMs += input.ElapsedMilliseconds;
        _world.StatusTurn((int)input.ElapsedMilliseconds, sheet.Sheet.Current.Member);
        GiveMapKeys(sheet, input);
        sheet.Sheet.Turn(PointerOf(input, (WalkButtons)input.PressedButtons), (int)input.ElapsedMilliseconds);
        if (sheet.Sheet.Closed)
        {
            CloseSheet();
        }
        var vary = new Fnv1a64();
        vary.Add(input.FrameNumber);
        var current = sheet.Sheet.Current;
        vary.Add((uint)current.Book);
        vary.Add((uint)current.Member);
        foreach (var field in current.Layout.Fields)
        {
            vary.Add((uint)field.Argument);
        }
        return new FrameOutput(input.FrameNumber, vary.Value, WalkCursor, _scene.Build(_clockMs))
        {
            Screen = _sheetFrame.Frame(ScreenKind.MemberSheet, (int)current.Book, current.Member, current.Shown.Elements),
        };
    }

    private static MovementKeys Keys(WalkButtons b) => new(
        b.HasFlag(WalkButtons.Forward), b.HasFlag(WalkButtons.Back),
        b.HasFlag(WalkButtons.StepRight), b.HasFlag(WalkButtons.StepLeft),
        false, false, // rising and sinking are not walk keys
        b.HasFlag(WalkButtons.Jump), b.HasFlag(WalkButtons.LookUp), b.HasFlag(WalkButtons.LookDown),
        b.HasFlag(WalkButtons.TurnRight), b.HasFlag(WalkButtons.TurnLeft), b.HasFlag(WalkButtons.Run));
    private void RestoreHome(TownGame home, byte[] save)
    {
        home.Folder = WorkingFiles.FromSave(save);
        home.Restore(GameArchive.OfSave(save));
        home.RestoreGuild();
    }

    /// <summary>The game's start as the runner built it.</summary>
    internal WalkStart WalkStart => _walkStart;

    /// <summary>Attaches the automap and the NPC journal to a world the first time it runs.</summary>
    private void AttachMap()
    {
        // Once per world, the journal files are dropped so they reopen for the new world's
        // members. An automap the world already has is kept.
        if (!ReferenceEquals(_mapped, _world))
        {
            _mapped = _world;
            _world.Automap ??= _walkStart.Automap(Folder);
            _journalFiles = null;
            _world.Npcs.TalkSeams.Journal = NpcJournal;
        }
    }

    private JournalFiles Journals()
    {
        if (_journalFiles == null)
        {
            _journalFiles = new JournalFiles(_journalState, new FolderJournals(() => Folder));
            // Each local member's journal opens under the roster slot that named its file.
            _journalFiles.OpenAll(LocalMembers().Select(m => (m, RosterSlotOf(m))));
        }
        return _journalFiles;
    }

    /// <summary>The roster slot that named a member's journal file: the saved record's, else the live record's own slot.</summary>
    private int RosterSlotOf(int member)
    {
        var record = _walkStart.Save?.Members.FirstOrDefault(m => m.Slot == member)?.Record;
        // Only a saved record of exactly 10232 bytes is read. Otherwise the live record's slot is
        // used, and -1 means no journal file.
        return record is { Count: 10232 }
            ? MemberRecordBytes.Read([.. record]).RosterSlot
            : _world.Inventory.Members[member]?.RosterSlot ?? -1;
    }

    /// <summary>The party's members played on this machine: those of the steered member's player.</summary>
    private List<int> LocalMembers()
    {
        int player = _world.Creatures[_world.Steered].Player;
        return _world.World.Party.Where(m => _world.Creatures[m].Player == player).ToList();
    }

    // A line an NPC said goes into the journals of the members linked to the speaker.
    private void NpcJournal(int npc, int member, int line, byte[] text)
    {
        var creature = _world.Creatures[npc];
        new JournalEntries(_journalState, Journals()).NpcEntry(
            hasRecord: creature.Mind != null, (int)creature.Species, member, line, text,
            () => { var linked = _world.Lexicon.Linked(npc, member); return LocalMembers().Where(m => linked[m]); });
    }

    // Writes the map files and closes or flushes the journals.
    private void PutAway(bool leaving)
    {
        PutMapAway();
        PutJournalsAway(leaving);
    }

    /// <summary>Closes the journals, or only flushes them to their files.</summary>
    private void PutJournalsAway(bool close)
    {
        if (close)
        {
            Journals().CloseAll(LocalMembers());
            // After a close the journals reopen on their next use.
            _journalFiles = null;
        }
        else
        {
            Journals().FlushAll(LocalMembers());
        }
    }

    private JournalSetup JournalSetupOf()
    {
        return new JournalSetup(
            JournalOf,
            _walkStart.JournalFonts,
            Enumerable.Range(7500, 4).Select(n => _start.Texts?.Strings.Text(n) ?? "").ToArray());
    }

    private IJournalSource JournalOf(int member)
    {
        var slot = RosterSlotOf(member);
        if (slot >= 0)
        {
            // The member's journal is opened and flushed first, so the file read next holds its
            // current pages.
            Journals().Get(member, slot);
            Journals().Flush(member);
        }
        var bytes = slot >= 0 ? Folder.Files.File(JournalFile.FileName(slot)) : null;
        // A file shorter than 1540 bytes is not parsed, and the source gets no journal.
        return new JournalSource(bytes != null && bytes.Length >= 1540 ? JournalFile.Parse(bytes) : null,
            _start.NpcScripts, _start.GuildScripts, _walkStart.JournalNames);
    }

    // The level-up rules are built once, from the creation content.
    private LevelUpRules? LevelUpRulesOf()
    {
        // The rules are built on the first request that finds the creation content with a classic
        // sheet layout; until then this returns null.
        if (_levelUpRules == null && _walkStart.Creation?.Invoke() is { } creation && creation.SheetLayout is ClassicSheetLayout layout)
        {
            var geometry = new ClassicCreationLayout(layout, name => creation.PanelFont?.StrWidth(name) ?? 0);
            _levelUpRules = new LevelUpRules(creation.Characters,
                new LevelUpSetup(geometry, creation.Creation, creation.Index, creation.Spells, creation.SpellName, creation.Strings, _world.SoundCues), WholeRecord);
        }
        return _levelUpRules;
    }

    /// <summary>The member's whole record with its spells and items, read from the party's record blob.</summary>
    private PartyMember? WholeRecord(int member)
    {
        int localSlot = _world.World.Party.ToList().IndexOf(member);
        // Only a start from a save has the member's whole record. The member's place in the party
        // picks the blob, and -1 means not in the party.
        if (_walkStart.Save is not null && localSlot >= 0 && PartyRecords()[localSlot] is { Length: 10232 } record)
        {
            var fields = MemberRecordBytes.Read(record);
            MemberRecordBytes.ReadSpells(record, fields);
            /// <summary>
            /// Items are read only when the blob's length holds them.
            /// </summary>
            if (MemberItemBytes.Holds(record.Length))
            {
                MemberItemBytes.Read(record, fields);
            }
            return fields;
        }
        return null;
    }
    private FrameOutput RisingFrame(WalkSheet sheet, LevelUpScreen rise, FrameInput input)
    {
        _clockMs += input.ElapsedMilliseconds;
        _world.StatusTurn((int)input.ElapsedMilliseconds, rise.Member);
        rise.Turn(PointerOf(input, (WalkButtons)input.PressedButtons), (int)input.ElapsedMilliseconds);
        // Only the member panels are refreshed, since no world frame builds a new overlay while
        // the level-up shows.
        LastOverlay = LastOverlay with { Members = Overlay().Members };
        // When the level-up is done its record is copied into the live member.
        if (rise.Done)
        {
            sheet.Rising = null;
            // When the level-up worked on the live record itself, nothing is copied.
            if (_world.Inventory.Members[rise.Member] is { } record && !ReferenceEquals(record, rise.Record))
            {
                MemberCopy.Into(rise.Record, record);
            }
        }
        var vary = new Fnv1a64();
        vary.Add(input.FrameNumber);
        vary.Add((uint)rise.Page);
        return new FrameOutput(input.FrameNumber, vary.Value, WalkCursor, _scene.Build(_clockMs))
        {
            Screen = _sheetFrame.Frame(ScreenKind.MemberSheet, (int)rise.Page, rise.Member,
                [.. sheet.Panel(rise.Member, rise.Page), .. LevelUpValues.Elements(rise)]),
        };
    }

    /// <summary>The keys the player pressed, for the map book.</summary>
    private static void GiveMapKeys(WalkSheet sheet, FrameInput input)
    {
        if (sheet.Sheet.Current is MapBook map)
        {
            var keys = (WalkButtons)input.PressedButtons;
            map.Keys = new MapKeys(
                keys.HasFlag(WalkButtons.Forward),
                keys.HasFlag(WalkButtons.Back),
                keys.HasFlag(WalkButtons.TurnLeft),
                keys.HasFlag(WalkButtons.TurnRight),
                Typed(input));
        }
    }

    /// <summary>Writes the level's automap fog and markers to the folder.</summary>
    private void PutMapAway()
    {
        if (_world.Automap is { } map)
        {
            Folder.WriteMapFile(AutomapFiles.FogName(map.Level), AutomapFiles.Fog(map));
            Folder.WriteMapFile(AutomapFiles.MarkerName(map.Level), AutomapFiles.Markers(map));
        }
    }

    /// <summary>Writes the save file for the current world with the given description and date.</summary>
    public byte[] SaveFileNow(string description, string date)
    {
        // Journals are flushed and the map files written first, so the folder the save reads is
        // current.
        PutAway(leaving: false);
        // Reset runs after the map files are written, so the save is written after the reset.
        _world.Automap?.Reset();
        // The roster is the hosted town's; without one it is null.
        return WalkSave.Write(WalkSave.Of(_world, Interface.Screen.Steered, _walkStart.Save, _levelSegment, description, date) with { Roster = _home?.Roster.Bytes() },
            _walkStart.SaveBytes.ToArray(), Folder, StatusText);
    }

    /// <summary>Whether the game can be saved now: a folder is set and the party is in the world.</summary>
    public bool CanSave => SaveFolder != null && InWorld;

    private const int StatusStrings = 2100;
    private const int PausedText = 2902;
    private string StatusText(int state) => _start.Texts?.Strings.Text(StatusStrings + state) ?? "";

    private ulong Hash(FrameInput input, WalkOverlay overlay)
    {
        var h = new Fnv1a64();
        h.Add(input.FrameNumber);
        HashShown(ref h, overlay);
        HashNpcs(ref h);
        HashParty(ref h, overlay);
        HashCreatures(ref h);
        HashThings(ref h);
        HashBodyAndView(ref h);
        HashEvents(ref h);
        return h.Value;
    }

    private static void HashShown(ref Fnv1a64 h, WalkOverlay overlay)
    {
        foreach (var line in overlay.Lines)
        {
            foreach (char c in line)
            {
                h.Add((uint)c);
            }

            // A 0 after each line and a 1 after each answer keep "ab","c" from hashing like
            // "a","bc" and a line from hashing like an answer.
            h.Add(0u);
        }

        foreach (var answer in overlay.Answers ?? Array.Empty<string>())
        {
            foreach (char c in answer)
            {
                h.Add((uint)c);
            }

            h.Add(1u);
        }
    }

    private void HashNpcs(ref Fnv1a64 h)
    {
        foreach (var slot in _world.Npcs.Active)
        {
            var creature = _world.Creatures[slot];
            // Every active NPC must have a mind; a null one throws at the first read below.
            var mind = creature.Mind!;
            h.Add((uint)slot);
            h.Add((uint)mind.Waits.Count);
            h.Add((uint)creature.NpcActionCount);
            h.Add((int)mind.RunState);
            foreach (var flag in mind.Flags)
            {
                h.Add((uint)flag);
            }

            foreach (var g in creature.NpcGreeted)
            {
                h.Add(g);
            }

            h.Add((uint)mind.Purse);
            foreach (var stock in creature.NpcStock)
            {
                h.Add((uint)stock);
            }
        }
        h.Add((uint)_world.Npcs.Messages.Queue.Count);
        foreach (var check in _world.Npcs.Messages.Replies)
        {
            // The waiting value goes in the low 16 bits and the NPC in the high 16. For example,
            // waiting 3 for NPC 7 adds 0x00070003.
            h.Add((uint)(ushort)check.Waiting | ((uint)(ushort)check.Npc << 16));
        }
    }

    private void HashParty(ref Fnv1a64 h, WalkOverlay overlay)
    {
        foreach (var member in overlay.Members)
        {
            h.Add((uint)member.HitPoints);
            h.Add((uint)(member.FightMode ? 1 : 0));
            foreach (var c in member.ReadiedItem)
            {
                h.Add((uint)c);
            }
        }
        foreach (int slot in _world.World.Party)
        {
            var body = _world.World.CreatureObjects[slot];
            var creature = body.Creature;
            Add(ref h, creature.Position);
            Add(ref h, creature.Angles);
            Add(ref h, body.CollisionBase);
            h.Add((uint)creature.Flags);
            h.Add((uint)creature.Flags2);
            h.Add((uint)body.State);
            h.Add(body.FallTime);
            h.Add((uint)body.Light);
            h.Add((uint)body.TileX);
            h.Add((uint)body.TileZ);
        }
    }

    private void HashCreatures(ref Fnv1a64 h)
    {
        var bodies = _world.World.CreatureObjects;
        // Slots below 6 belong to the party and are hashed in HashParty.
        for (int slot = 6; slot < _world.Creatures.Count; slot++)
        {
            // a creature without a body is skipped
            if (!bodies.TryGetValue(slot, out var body))
            {
                continue;
            }
            var creature = body.Creature;
            h.Add((uint)slot);
            Add(ref h, creature.Position);
            Add(ref h, creature.Angles);
            h.Add((uint)creature.Flags);
            h.Add((uint)creature.Target);
            h.Add((uint)creature.Action);
            h.Add(creature.PhaseClock);
            h.Add((uint)creature.PathCost);
            h.Add((uint)body.State);
            h.Add((uint)body.Light);
        }
    }

    private void HashThings(ref Fnv1a64 h)
    {
        // Made items and missiles: kind and position.
        foreach (var m in _world.ItemObjects.Made)
        {
            h.Add((uint)m.Slot);
            h.Add((uint)m.Kind);
            Add(ref h, m.Body.Position);
        }
        // The live spell effects.
        for (int slot = 0; slot < 32; slot++)
        {
            var effect = _world.Effects.Table[slot];
            if (effect == null)
            {
                continue;
            }
            h.Add((uint)slot);
            h.Add((uint)effect.Kind);
            h.Add((uint)effect.State);
            h.Add((uint)effect.Spell);
            Add(ref h, effect.Position);
            Add(ref h, effect.Tip);
        }

        h.Add((uint)_world.Effects.Accumulation.Count);
        foreach (var set in _world.Effects.Table.Bubbles.Where(b => b.InUse != 0))
        {
            // Each bubble set in use adds all 32 of its bubbles, alive or not.
            for (int i = 0; i < 32; i++)
            {
                h.Add((uint)set.Alive[i]);
                h.Add((uint)set.Life[i]);
                Add(ref h, set.Places[i]);
            }
        }
        // The plasma bitmaps in use.
        foreach (var plasma in _world.Effects.Table.Plasmas.Where(p => p.InUse))
        {
            h.Add((uint)plasma.TimeLeftMs);
            h.Add(plasma.Rise);
        }

        // Which body parts have come off.
        foreach (var (slot, body) in _world.World.CreatureObjects)
        {
            for (int g = 0; g < body.Parts.Length; g++)
            {
                if (body.Parts[g] != null)
                {
                    h.Add((uint)slot);
                    h.Add((uint)g);
                }
            }
        }

        // The traps.
        foreach (var trap in _world.Items.Traps)
        {
            h.Add((uint)trap.State);
            h.Add((uint)trap.Kinds);
            h.Add((uint)trap.Kind);
            h.Add((uint)trap.SetOffs);
        }

        // The party's hand modes and the items carried.
        foreach (int slot in _world.World.Party)
        {
            h.Add((uint)_world.Controls.Modes[slot]);
            h.Add((uint)_world.Controls.Data[slot]);
            if (_world.Inventory.Members[slot] is { } member)
            {
                foreach (var item in member.Items)
                {
                    h.Add((uint)item.Id);
                    h.Add((uint)item.Charges);
                }
            }
        }
    }

    private void HashBodyAndView(ref Fnv1a64 h)
    {
        var body = _world.Body;
        h.Add((uint)body.Forward);
        h.Add((uint)body.Back);
        h.Add((uint)body.Left);
        h.Add((uint)body.Right);
        h.Add((uint)body.Bob);
        h.Add((uint)body.BodyMs);
        h.Add((uint)body.BobMs);
        Add(ref h, _world.Camera.Position);
        Add(ref h, _world.Camera.Angles);
        h.Add(_world.Simulation.Clock.Seconds);
        h.Add(_world.Simulation.Clock.Hhmm);
        h.Add((uint)_world.Published.WavePhase);
        h.Add((uint)_world.Published.CameraArea);
        h.Add((uint)(_world.Published.Underwater ? 1 : 0));
    }

    private void HashEvents(ref Fnv1a64 h)
    {
        var events = _world.Events;
        if (events is not null)
        {
            var world = events.World;
            // All 256 world states go in, whether or not they are in use.
            for (int s = 0; s < 256; s++)
            {
                h.Add((uint)world.States[s]);
            }

            h.Add((uint)world.Queue.Head);
            h.Add((uint)world.Holds.Count);

            // The doors are taken in key order so the dictionary's enumeration order cannot change
            // the hash.
            foreach (var door in events.Doors.OrderBy(d => d.Key).Select(d => d.Value))
            {
                foreach (var entity in door.Entities)
                {
                    h.Add(entity.Angle);
                }

                foreach (var model in door.Models)
                {
                    Add(ref h, model.Origin);
                }
            }
        }
    }

    private static void Add(ref Fnv1a64 h, Vec3 v)
    {
        h.Add(v.X);
        h.Add(v.Y);
        h.Add(v.Z);
    }

    /// <summary>The ready-mode hot key → hand mode; -1 is not a hot key.</summary>
    private static int HotKeyMode(WalkHotKey key) => key switch
    {
        WalkHotKey.Fight => 0,
        WalkHotKey.Spell => 1,
        WalkHotKey.Thief => 2,
        WalkHotKey.Use => 3,
        WalkHotKey.Talk => 4,
        WalkHotKey.Carry => 5,
        WalkHotKey.Map => 7,
        _ => -1
    };

    /// <summary>The keys that drive the world directly: the hot keys, the phase clock, the status pass, the dialog-window key and pause.</summary>
    private void KeyCommands(WalkButtons buttons, WalkHotKey hotKey, WalkCommands commands)
    {
        if (hotKey != WalkHotKey.None)
        {
            Interface.HotKeyMode = HotKeyMode(hotKey);
        }

        if (buttons.HasFlag(WalkButtons.FightClock))
        {
            _world.TogglePhaseClock();
        }

        if (buttons.HasFlag(WalkButtons.Pass))
        {
            Interface.PassAsked = true;
        }

        if (commands.HasFlag(WalkCommands.DialogWindow))
        {
            DialogWindowKey();
        }

        if (commands.HasFlag(WalkCommands.Pause))
        {
            Pause();
        }
    }

    /// <summary>The dialog-window key's size cycle, when the rules allow it for the steered member's mode.</summary>
    private void DialogWindowKey()
    {
        var controls = Interface.Screen;
        if (KeyCommandRules.DialogWindow(controls.DialogSize, _world.Controls.Modes[controls.Steered]) is { } size)
        {
            controls.DialogSize = size;
        }
    }

    /// <summary>The pause question: no world frame runs while it shows.</summary>
    private void Pause()
    {
        _question = new ButtonRequest(_start.Texts?.Strings.Text(PausedText) ?? $"string {PausedText}",
            new ClassicRequestLayout(), Sounds, true);
        // With no continuation, closing the pause question only resumes the world.
        _answered = null;
    }

    private bool _yAxisHeld;

    /// <summary>The held-key commands: the up/down axis switch and the view-distance keys, which the options follow.</summary>
    private void HeldKeyCommands(WalkCommands commands, bool typing)
    {
        bool yAxisHeld = commands.HasFlag(WalkCommands.YAxisHeld);
        // The axis switch toggles only on a change of the held state. While typing, the change is
        // not recorded, so it fires once typing ends if the key is still in the other state.
        if (yAxisHeld != _yAxisHeld && !typing)
        {
            _yAxisHeld = yAxisHeld;
            _world.SwitchUpDownAxis();
        }

        _world.ViewDistanceKeys(commands.HasFlag(WalkCommands.ViewDistanceIn), commands.HasFlag(WalkCommands.ViewDistanceOut));
        // The options' slider tracks the view distance the keys changed.
        if (_options is { } options)
        {
            int view = _world.Sky.ViewDistance;
            _options = options with
            {
                ViewDistance = view,
                ViewSlider = view == options.ViewDistance ? options.ViewSlider : RuleOptions.SliderOf(view),
                Mouse = options.Mouse with { TurnsWithY = _world.Mouse.UpDownAxis },
            };
        }
    }

    /// <summary>Whether the current screen takes the Esc key.</summary>
    public bool ScreenTakesEscape => _saveLoad != null || _question != null ||
                                     (_atHome && _home is { } h ? h.TakesEscape : _town == null);

    private void ScreenLoopKeys(WalkCommands commands)
    {
        if (_saveLoad != null || _question != null || _atHome || _town != null || _sheet != null)
        {
            // Held keys count as typing only while save/load shows.
            HeldKeyCommands(commands, _saveLoad != null);
        }
    }

    private void UseOptions(RuleOptions? value)
    {
        var before = _options;
        int viewBefore = _world.Sky.ViewDistance;
        // The host may hand back options whose slider it never moved. Unmoved then keeps the
        // distance the view keys set. For example, a slider of 3 before and after, with a distance
        // of 40 from a keypress and 30 from the host, stays at 40.
        _options = value == null ? null : Unmoved(before, value); // an unchanged slider must not undo a view-distance keypress
        Optioned(_world);
        // A changed view distance refits the sky.
        if (before != null && _world.Sky.ViewDistance != viewBefore)
        {
            _world.ResetSky();
        }
    }

    private static RuleOptions Unmoved(RuleOptions? before, RuleOptions after) =>
        before == null || after.ViewSlider != before.ViewSlider || after.ViewSlider < 0 ? after
            : after with { ViewDistance = before.ViewDistance };

    /// <summary>The ending movie the events asked for, taken once; none while the party is leaving.</summary>
    public int TakeEndingMovie()
    {
        var deed = _world.Events?.DeedState;
        // A leaving party gets no movie, and the request stays for later.
        if (deed == null || deed.EndingMovie == 0 || deed.GameState == 14)
        {
            return 0;
        }
        int movie = deed.EndingMovie;
        // The movie is cleared as it is taken, so it plays once.
        deed.EndingMovie = 0;
        return movie;
    }

    /// <summary>The tune the last frame ordered.</summary>
    public MusicRequest LastMusic { get; private set; }

    /// <summary>One music step outside a game frame.</summary>
    public MusicRequest MusicTurn(uint ms)
    {
        Music.Rules.Pump((int)ms, InWorld, _start.Spoke);
        return Music.Take();
    }

    /// <summary>Runs a step and pumps the music once for each world pump it made; with none, an outside step pumps it once.</summary>
    private void WithMusic(uint ms, Action run, bool outside = false)
    {
        var clock = _world.Simulation.Clock;
        long before = clock.Pumps;
        run();
        // If the run replaced the world, the old clock still reports its own final count and the
        // new clock's pumps are added whole. For example, an old clock going from 10 to 12 plus a
        // new clock at 3 gives 5 music pumps.
        long pumps = clock.Pumps - before + (ReferenceEquals(clock, _world.Simulation.Clock) ? 0 : _world.Simulation.Clock.Pumps);
        // With no world pump, an outside step still advances the music once, as not in the world
        // and on spoke 0, so the tune keeps time behind screens.
        if (pumps == 0 & outside)
        {
            Music.Rules.Pump((int)ms, false, 0);
        }
        // In the world the music pumps once per world pump, so a frame that pumped the world three
        // times pumps the music three times with the same milliseconds.
        for (int n = 0; n < pumps; n++)
        {
            Music.Rules.Pump((int)ms, true, _start.Spoke);
        }
    }

    /// <summary>Whether the game or a town asked for the options screen.</summary>
    public bool OptionsAsked => _optionsAsked || (_town?.OptionsAsked ?? false) || (_home?.Hub?.OptionsAsked ?? false);

    private WalkWorld NewWorld(StartingGame game, WalkLevelData level) =>
        new(_options is { } options ? game with { Difficulty = options.Difficulty } : game, level);

    /// <summary>Clears the options request once the host's options screen closed.</summary>
    public void OptionsClosed()
    {
        _optionsAsked = false;
        if (_town is { } town)
        {
            town.OptionsAsked = false;
        }
        if (_home?.Hub is { } hub)
        {
            hub.OptionsAsked = false;
        }
    }

    private WalkWorld Built(WalkWorld world, WalkStart start)
    {
        LevelProps.Place(world, start);
        return Optioned(world);
    }

    /// <summary>Moves the party to another segment when the events asked for one; with a loading screen, that screen shows for one frame first.</summary>
    private FrameOutput ChangeSegmentIfAsked(FrameOutput output)
    {
        if (!_atHome && _town == null && _world.Events?.DeedState is { } deed
            && deed.Segment.Segment != _start.Spoke && _walkStart.Reload != null)
        {
            // With a loading screen, the first asking frame only shows it and sets _loadWaits. On
            // the next frame FrameOf builds the scene without a world turn, and the transfer runs
            // here.
            if (ShowsLoading && !_loadWaits)
            {
                _loadWaits = true;
                return output with { Screen = LoadingScreen() };
            }
            _loadWaits = false;
            // LoadSegment sets _start to the new spoke, so the request no longer differs from
            // _start.Spoke and the transfer runs once per request.
            var arrived = SegmentTransfer.Run(new SegmentSeams(this), _start.Spoke, _world.Steered, deed.Segment);
            // This is the new world's deed state, read after the transfer, so the segment it
            // arrived at is written where the next frame's check will see it.
            if (_world.Events?.DeedState is { } now)
            {
                now.Segment = arrived;
            }
            WorldEntered?.Invoke(_world);
        }
        return output;
    }

    /// <summary>Asks for a move to another segment on the next frame.</summary>
    public void AskSegment(int segment, int bsp, int link, int status)
    {
        if (_world.Events?.DeedState is { } deed)
        {
            deed.Segment = new SegmentRequest(segment, bsp, link, status, 0);
        }
    }

    /// <summary>Whether a segment change shows the loading screen first.</summary>
    public bool ShowsLoading { get; set; }

    private ScreenFrame LoadingScreen() => _requestFrame.Frame(ScreenKind.Request, 0, 0,
        [new QUAVIRA.Core.Screens.ScreenElement(0, 0, ClassicRequestLayout.Window, QUAVIRA.Core.Screens.ScreenElementKind.Text, _start.Texts?.Strings.Text(LoadingText) ?? string.Empty, false)]);

    /// <summary>The parchment values of a member, without a pointer target.</summary>
    public PanelValues Parchment(int member) => Values.Parchment(member, 0, null, RosterTag());

    /// <summary>The options seams the game's interface and sheets use.</summary>
    private sealed class GameOptions : ISystemOptionSeams
    {
        private const int LeaveGameState = 15;
        private WalkGame _game;
        public GameOptions(WalkGame game) => _game = game;

        public void SaveScreen(Action<int> closed)
        {
            _game.OpenSaveLoad(restore: false, s => closed(s.Result));
        }
        public void Ask(string question, Action<int> answered)
        {
            _game._question = new ButtonRequest(question, new ClassicRequestLayout(), _game.Sounds);
            _game._answered = answered;
        }

        public void OptionsScreen()
        {
            _game.TownAsked.Add("options");
            _game._optionsAsked = true;
        }
        public void LeaveGame()
        {
            if (_game._home is { } home)
            {
                // Leaving the game returns home with state 15.
                _game.ReturnHome(home.Town, LeaveGameState);
            }
            else if (_game._walkStart.Town is { } content)
            {
                // Quitting a decoded town's dungeon lands on its town screen.
                _game._townView ??= new TownView(content.Tables.StartFrame);
                // The town number is the one the last entry into a town recorded, or 0 if none
                // did.
                _game._town = new TownScreen(content, _game._homeTown, _game._townView!, new NoTownParty(),
                    sounds: _game.Sounds);
            }
            else
            {
                _game.TownAsked.Add("leave the game without the town's files");
            }
        }
    }

    /// <summary>The segment transfer's seams over the game.</summary>
    private sealed class SegmentSeams(WalkGame game) : ISegmentTransferSeams
    {
        public CreatureTable Creatures => game._world.Creatures;
        public void CombatViewOff(int steered) { }
        public void ForgetTargets(int member) => game._world.ForgetTargets(member);
        public void Dismount(int member, int mount) => game._world.Dismount(member, mount);
        public void FreeBodyParts(int member) { }
        public void Unfile(int member) => game._world.Unfile(member);
        public void RemoveFromRegistry(int member) => game._world.RemoveFromRegistry(member);
        public int InteriorOf(int member) => game._world.InteriorOf(member);
        public Vec3? Origin(int bsp) =>
            bsp < 0 || bsp >= game._walkStart.InteriorOrigins.Count ? null : game._walkStart.InteriorOrigins[bsp];
        public void ShowLoading() { }
        public void FlushJournals() => game.PutJournalsAway(close: false);
        public void WriteLevel(int spoke) => game.WriteLevel(spoke);
        public void Unload() => game.PutMapAway();
        public void Load(int spoke) => game.LoadSegment(spoke);
        public void File(int member) => game._world.File(member);
        public void Dress(int member, int modelSlot) => game._world.Dress(member);
        public void SetSwitch(int sw, int state) => game._world.SetSwitch(sw, state);
        public void QuestStates() => game._world.QuestStates();
        public void ClearInput() => game._world.ClearPointer();
    }

    private void LoadSegment(int spoke)
    {
        var before = _world;
        // The leaving world is turned into a save for the new spoke. Its segment comes from the
        // folder's segment file, or, with none yet, from FirstSegment, which must then be set.
        var save = WalkSave.Of(before, before.Steered, _walkStart.Save, null, "", "") with
        {
            Spoke = spoke,
            Segment = SegmentOf(spoke) ?? _walkStart.FirstSegment!(spoke)
        };
        var walk = _walkStart.Reload!(save);
        save = walk.Save ?? save;
        // Fresh entries carry the leaving level's segment along.
        if (walk.Game.FreshEntries != null && save.Segment is { } fromFiles && SegmentOf(_start.Spoke) is { } current)
        {
            save = save with { Segment = FreshSegment.Carrying(fromFiles, current) };
        }

        // The launch save's bytes stay, so the folder built from them is not replaced by a segment
        // move.
        _walkStart = walk with { SaveBytes = _walkStart.SaveBytes, Save = save };
        _start = walk.Game with
        {
            RandomSeed = before.RandomSeed,
            RestoredFromSave = false,
            FromOtherSegment = true,
            FollowsAnotherWorld = true
        };
        _levelSegment = save.Segment;
        var world = Built(new(_start, walk.Level), _walkStart);
        // KeepAcrossTheSegment runs while before is still the current world, before UseWorld swaps
        // it.
        world.KeepAcrossTheSegment(before);
        UseWorld(world, _walkStart);
    }

    private void WriteLevel(int spoke)
    {
        // The leaving level's own segment file.
        if (_levelSegment is { } segment)
        {
            Folder.WriteSegment(spoke, SegmentWriter.Write(LevelArchive.Segment(_world, segment)));
        }
        Folder.WriteWorld(_world);
    }

    /// <summary>A hosted town's messages go to the party's world.</summary>
    private void ShareTheTownsMessages()
    {
        if (_home is { } town)
        {
            _world.ShareMessages(town.Messages);
        }
    }

    /// <summary>Whether a talk window is open or the steered member is in talk mode.</summary>
    public bool Talking => Interface.Screen.Talk is { } talk &&
        (talk.Open || _world.Controls.Modes[Interface.Screen.Steered] == 33);

    private void WorldLoopTurn(FrameInput input, WalkButtons buttons, uint target)
    {
        bool wasTalking = Talking;
        // A closed talk window with the hand still in mode 33, or a trap on its first open turn,
        // pumps the world once more before the turn.
        if (Interface.Screen.Talk is { Open: false } && _world.Controls.Modes[Interface.Screen.Steered] == 33
            || Interface.Screen.Trap is { Open: true, FirstTurn: true })
        {
            _world.Pump((int)input.ElapsedMilliseconds);
        }

        // During a drag the world only runs its loop turn. The held-key commands are not read, and
        // the view target is cleared for this frame.
        if (Interface.Screen.PartyDrag.Active || Interface.Screen.Drag.Active)
        {
            // A drag frame turns the world loop alone and forgets the view's target.
            _world.LoopTurn((int)input.ElapsedMilliseconds);
            _world.Simulation.ClearTarget();
            target = 0;
        }
        else
        {
            _world.Mouse.TallDialog = Interface.Screen.DialogSize == 1;
            _world.Turn(Keys(buttons), (int)input.ElapsedMilliseconds, target, PointerOf(input, buttons));
            HeldKeyCommands(input.Commands, typing: Interface.Screen.Talk is { Open: true });
        }

        Interface.ViewTarget = target;
        var controls = Interface.Screen;
        if (buttons.HasFlag(WalkButtons.CenterView))
        {
            _world.CenterView();
        }
        // The stolen-tick timer stands still while a trap or a talk window is open.
        if (controls.Trap is not { Open: true } && controls.Talk is not { Open: true })
        {
            _world.Controls.TickStolen(controls.Steered, (int)input.ElapsedMilliseconds);
        }

        controls.Turn(PointerOf(input, buttons), (int)input.ElapsedMilliseconds, Typed(input));
        if (controls.ViewClick)
        {
            _world.Clicks?.Click(target);
        }

        // Talking decides before the turn whether the hot keys and commands apply, so keys typed
        // into a talk window do not also fire them.
        if (!wasTalking)
        {
            KeyCommands(buttons, input.HotKey, input.Commands);
        }

        Interface.EndTurn();
        // The trap press comes after EndTurn, so it lands on the trap as this turn left it.
        if (buttons.HasFlag(WalkButtons.Disarm))
        {
            controls.Trap?.Press(0);
        }
    }

    /// <summary>Hurts every party member by the given amount.</summary>
    public void HurtTheParty(int amount)
    {
        // All six slots are hurt, whether or not a member stands in them, with no attacker, sound
        // or kind.
        for (int slot = 0; slot < 6; slot++)
        {
            _world.Fight.Damage.Hurt(slot, amount, -1, -1, -1);
        }
    }

    public void LearnForTour(int member, int skills, int traits)
    {
        var record = _world.Inventory.Members[member]!;
        for (int w = 1; w <= skills; w++)
        {
            // Skills 1 to skills are raised to at least 100 and never lowered.
            record.SkillPoints[w] = Math.Max(record.SkillPoints[w], (short)100);
        }

        for (int i = 0; i < traits; i++)
        {
            // Traits pack 32 to a word, so trait 37 sets bit 5 of word 1.
            record.TraitWords[i >> 5] |= 1u << (i & 31);
        }
    }

    /// <summary>The party wipe's question: its answer sends the party to the graveyard.</summary>
    private void WipedOut()
    {
        Interface.Screen.Arrows.Stop();
        _question = new ButtonRequest(_start.Texts?.Strings.Text(5114) ?? "string 5114", new ClassicRequestLayout(), Sounds, true);
        // Any answer sends the party to the graveyard.
        _answered = _ => ToGraveyard();
    }

    private void ToGraveyard()
    {
        if (_home is not { } town)
        {
            TownAsked.Add("the graveyard without the town's files");
            return;
        }
        // ReturnHome writes the world and hands over the party before the town moves it to the
        // graveyard.
        ReturnHome(town.Town, 18);
        town.Graveyard();
    }

    /// <summary>The roster tag the pointer is hovering, with its member's hint.</summary>
    private RosterTag? RosterTag()
    {
        var controls = Interface.Screen;
        if (controls.RosterHover is { } pick)
        {
            int type = PointerRules.RosterType(new WalkPointerFacts(_world, _start.Spells, Interface.Modes),
                controls.Steered, pick.Member, out bool answer);
            return new RosterTag(pick.Member, PointerRules.RosterHintOf(type, answer, pick.Selectable,
                controls.Steered, pick.Member, (int)_world.Creatures[pick.Member].Action));
        }
        return null;
    }
    private GamePointer WorldPointer()
    {
        var controls = Interface.Screen;
        var facts = new WalkPointerFacts(_world, _start.Spells, Interface.Modes);
        if (controls.RosterHover is { } pick)
        {
            return PointerRules.RosterPointer(PointerRules.RosterType(facts, controls.Steered, pick.Member, out _));
        }
        int mode = _world.Mouse.Frozen ? _world.Mouse.HoldMode : 0;
        return PointerRules.World(facts, controls.Steered, controls.OffView ? 0 : _pointerTarget, mode, controls.OffView);
    }

    private FrameOutput HomeFrame(TownGame home, FrameInput input)
    {
        var screen = home.Turn(input.MouseX, input.MouseY, input.Pointer, input.ElapsedMilliseconds, Typed(input));
        var output = new FrameOutput(input.FrameNumber, 0, WalkCursor, default) { Screen = screen, Party = home.PartyFrame() };
        // Leaving the town takes the party to one of its levels.
        if (home.Gate is { } leads)
        {
            // Leaving the town builds the level and hands the world to the host in the same frame.
            LeaveHome(home, leads.Level, TownGates.Place(leads.Level, leads.Entry, default));
        }
        else if (home.LoadAsked)
        {
            // The load question: a chosen save is loaded, otherwise the town is told it was refused.
            OpenSaveLoad(restore: true, s =>
            {
                if (s.Result == 0 && s.Chosen >= 0 && SaveFolder?.Read(s.Chosen) is { } saved)
                {
                    LoadSaved(saved);
                }
                else
                {
                    home.LoadRefused();
                }
            });
        }
        else if (home.Quit)
        {
            return output with { Ended = true };
        }
        return output;
    }
}
