using System;
using System.Collections.Generic;
using QUAVIRA.Content.Saves;
using QUAVIRA.Core;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>The game from town to walk: the town is turned until a gate is taken, then the walk is started from that gate.</summary>
public sealed class NewGame
{
    private const int Village = 0;
    private readonly SoundFrameBuffer _sounds = new();
    private Inn? _lastInn;

    private WalkGame? _walk;

    /// <summary>Looked up just before the walk is built.</summary>
    public Func<int> Difficulty { get; set; } = () => 1;

    /// <summary>The sounds since last asked.</summary>
    public SoundFrame TakeSounds() => _sounds.Frame(Town.Sounds.Take());

    /// <summary>A fresh town from its content and roster, opened at the inn.</summary>
    public NewGame(IGameFiles files, CreationContent content, TownContent town,
        RosterFile roster, uint seed) : this(new TownGame(files, content, town, roster, new GameRandom(seed)), false)
    {
    }

    /// <summary>
    /// Every new game first puts the whole roster back at the inn and opens hub 0. The inn and
    /// creation screens follow only when the game does not start at the hub.
    /// </summary>
    private NewGame(TownGame town, bool atHub = false)
    {
        RosterRules.ResetToInn(town.Roster);
        Town = town;
        Town.GarethGreeting = true;
        Town.OpenHub(0);
        if (atHub)
        {
            return;
        }

        Town.OpenInn();
        // A negative slot means the roster is full, so no creation screen is begun.
        int slot = RosterRules.FreeSlot(town.Roster);
        if (slot >= 0)
        {
            Town.Create(slot, () => { });
        }
    }

    /// <summary>The town opened from a saved roster, at the inn.</summary>
    public static NewGame Begin(IGameFiles files, byte[] roster, Action<byte[]> saveRoster, uint seed) =>
        new(TownGame.Open(files, roster, saveRoster, seed));

    /// <summary>The town opened from a saved roster, straight at the hub.</summary>
    public static NewGame Start(IGameFiles files, byte[] roster, Action<byte[]> saveRoster, uint seed) =>
        new(TownGame.Open(files, roster, saveRoster, seed), true);

    /// <summary>The town itself: streets, screens, gates and all until walking begins.</summary>
    public TownGame Town { get; }

    public TownParty Party => Town.Party;
    public Inn? Inn => Town.Inn ?? _lastInn;
    public PartyCreation? Creation => Town.Creation;

    /// <summary>The town's hub screen.</summary>
    public TownScreen Hub => Town.Hub;

    /// <summary>Where the walk starts and the place it is entered by; set once a gate is taken.</summary>
    public (WalkStart Start, EntryPlace Entry)? World { get; private set; }

    public WalkGame? Walk
    {
        get
        {
            if (World is not { } world)
            {
                return null;
            }

            (WalkStart start, EntryPlace entry) = world;
            // The walk is built on the first read after a gate and kept from then on. Difficulty
            // is asked once at that point, so later changes to it do not reach this walk.
            return _walk ??= new WalkGame(start with { Game = start.Game with { Difficulty = Difficulty() } }, entry, Town);
        }
    }

    /// <summary>The seed the walk starts from at a gate; the town's own seed when unset.</summary>
    public uint? GateSeed { get; set; }

    /// <summary>Whether the town asked to quit.</summary>
    public bool Quit => Town.Quit;

    /// <summary>Whether the town asked to open a save.</summary>
    public bool LoadAsked => Town.LoadAsked;

    /// <summary>What the town has asked for so far.</summary>
    public List<string> Asked => Town.Asked;

    /// <summary>One frame of the town; once a gate is taken, the walk's start is made and the town is left.</summary>
    public ScreenFrame Turn(short x, short y, PointerButtons buttons, uint ms, IReadOnlyList<byte> typed)
    {
        // The inn is noted before and after the turn, so Inn still gives the last inn after the
        // town closes it.
        _lastInn = Town.Inn ?? _lastInn;
        ScreenFrame result = Town.Turn(x, y, buttons, ms, typed);
        _lastInn = Town.Inn ?? _lastInn;
        // The start is made only for the first gate taken. Once World is set, later gates are not
        // acted on.
        if (Town.Gate is { } gate && World is null)
        {
            World = (NewGameWorld.Start(Town.Files, Town.Party, Town.Roster, gate.Item1, Town.Folder.WorldClock,
                GateSeed ?? Town.Random.Seed,
                Town.Folder.Segment(gate.Item1) is { } last ? SegmentReader.Parse(last) : null,
                Town.Folder.WorldStates, Town.Folder.MindBits, Town.Folder.Portals, Town.Folder.NpcStatus),
                TownGates.Place(gate.Item1, gate.Item2, default));
            // The town is left only after World holds the start, so Walk can build from it.
            Town.Leave();
        }

        return result;
    }
}
