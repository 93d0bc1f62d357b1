using QUAVIRA.Content.Saves;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Walk;

/// <summary>The 3D game's durable adventure memory: the working save files, and the adventure
/// archive banked to revert to.</summary>
public sealed class WorkingFiles
{
    /// <summary>The 3D maze's omnibus adventure file.</summary>
    public const string AdventureFile = "D6ARCHIV.DAT";

    /// <summary>
    /// Probes every lm0b0 through lm15b15 name of each kind.
    /// </summary>
    private const int AutomapLevels = 16, AutomapParts = 16;

    private WorkingFiles(GameArchive files, byte[]? adventure)
    {
        Files = files;
        Adventure = adventure;
    }

    /// <summary>A fresh character sign-in: empty files and no adventure to revert to.</summary>
    public static WorkingFiles Empty => new(new GameArchive(), null);

    public GameArchive Files { get; private set; }

    public byte[]? Adventure { get; private set; }

    /// <summary>The installed game's own files - where a fresh walk starts.</summary>
    public static WorkingFiles FromGameFolder(IGameFiles game)
    {
        var files = new GameArchive();
        var names = new List<string> { "D6WORLD.DAT" };
        // The 16 segment and 15 journal files here must match the list ResetAdventures drops.
        names.AddRange(Enumerable.Range(0, 16).Select(GameArchive.SegmentFile));
        names.AddRange(Enumerable.Range(0, 15).Select(GameArchive.JournalFile));
        names.AddRange(GameArchive.ShopFiles);
        foreach (string name in names.Where(game.Exists))
            files.Set(name, game.Read(name));
        files.Automap = GameArchive.AutomapOf(
            MapFiles(game, "fog"), MapFiles(game, "mrk"));
        // With no adventure file in the folder, Adventure is null and Revert returns null.
        return new WorkingFiles(files, game.Exists(AdventureFile) ? game.Read(AdventureFile) : null);
    }

    /// <summary>The automap's per-section files the installed game carries: every `lmXbY.fog` /
    /// `lmXbY.mrk` under the `maps/` folder, in name order.</summary>
    private static List<GameArchive.AutomapFile> MapFiles(IGameFiles game, string kind)
    {
        var files = new List<GameArchive.AutomapFile>();
        for (int level = 0; level < AutomapLevels; level++)
            for (int part = 0; part < AutomapParts; part++)
            {
                string name = $"lm{level}b{part}.{kind}";
                if (game.Exists("maps/" + name))
                    files.Add(new GameArchive.AutomapFile(name, game.Read("maps/" + name)));
            }
        // Probing runs in numeric order, but name order is ordinal, so "lm10b0" sorts before
        // "lm2b0".
        files.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return files;
    }

    /// <summary>One automap part's bytes, looked up among the fog files and then the mark files.</summary>
    public byte[]? MapFile(string name)
    {
        (List<GameArchive.AutomapFile> fog, List<GameArchive.AutomapFile> marks) = GameArchive.AutomapFiles(Files.Automap);
        // The name carries its extension, so searching both lists finds it in whichever kind it
        // belongs to.
        return fog.Concat(marks).FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))?.Bytes;
    }

    /// <summary>Store a map file, replacing its kind's carried record or adding it in name order.</summary>
    public void WriteMapFile(string name, byte[] bytes)
    {
        (List<GameArchive.AutomapFile> fog, List<GameArchive.AutomapFile> marks) = GameArchive.AutomapFiles(Files.Automap);
        // Any name not ending in .fog is stored as a mark file.
        List<GameArchive.AutomapFile> kind = name.EndsWith(".fog", StringComparison.OrdinalIgnoreCase) ? fog : marks;
        int existing = kind.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0) kind[existing] = kind[existing] with { Bytes = bytes };
        else
        {
            kind.Add(new GameArchive.AutomapFile(name, bytes));
            kind.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }
        // The edited lists only take effect once they are packed back into Automap.
        Files.Automap = GameArchive.AutomapOf(fog, marks);
    }

    /// <summary>A character picked from the roster, with the adventure they left it in: its sign-in
    /// record, its files, and the adventure those files belong to.</summary>
    public static WorkingFiles FromSave(byte[] save)
    {
        SaveFile record = SaveFile.Parse(save);
        GameArchive files = record.Archive is { } archive
            ? QUAVIRA.Content.Saves.GameArchive.Parse(archive) : new GameArchive();
        files.Warship = record.Warship;
        files.UniqueBits = record.UniqueBits;
        // A save without an adventure archive banks an empty array, and Revert then returns null
        // just as it does for null.
        return new WorkingFiles(files, record.AdventureArchive ?? []);
    }

    /// <summary>One sign-in archive: the character's own working files, with this sign-in's roster.</summary>
    public byte[] Pack(byte[]? roster)
    {
        GameArchive archive = Files.Copy();
        if (roster is not null) archive.Set("ROSTER.DAT", roster);
        return archive.Bytes();
    }

    /// <summary>Bank the current files, with this roster, as the adventure to revert to.</summary>
    public void AdventureBegins(byte[] roster) => Adventure = Pack(roster);

    /// <summary>Press exit: revert to the adventure the files were banked from. Returns the banked
    /// roster, or null with nothing to revert to.</summary>
    public byte[]? Revert()
    {
        // A missing or unparsable bank leaves Files untouched.
        if (Adventure is not { } archive || !QUAVIRA.Content.Saves.GameArchive.IsArchive(archive)) return null;
        Files = QUAVIRA.Content.Saves.GameArchive.Parse(archive);
        return Files.Roster;
    }

    /// <summary>Restart Adventures: every working maze file dropped - the maze world, every
    /// segment, journal and shop file - and the automap with them.</summary>
    public void ResetAdventures()
    {
        Files.Set("D6WORLD.DAT", null);
        foreach (string name in Enumerable.Range(0, 16).Select(GameArchive.SegmentFile)
                     .Concat(Enumerable.Range(0, 15).Select(GameArchive.JournalFile))
                     .Concat(GameArchive.ShopFiles))
            Files.Set(name, null);
        Files.Automap = GameArchive.NoAutomap;
    }

    /// <summary>Store and find a segment file - the varying-size body handoff: the outgoing
    /// dungeon saves its maze, the incoming one reads it back next spoke.</summary>
    public void WriteSegment(int spoke, byte[] segment) => Files.Set(GameArchive.SegmentFile(spoke), segment);

    public byte[]? Segment(int spoke) => Files.File(GameArchive.SegmentFile(spoke));

    /// <summary>The world file, creating the first one when the walk starts a new world - 5416
    /// bytes.</summary>
    public byte[] World()
    {
        // A world file of any size other than 5416 bytes is replaced with a fresh one.
        if (Files.File("D6WORLD.DAT") is { Length: 5416 } bytes) return bytes;
        byte[] fresh = WorldData.New();
        Files.Set("D6WORLD.DAT", fresh);
        return fresh;
    }

    /// <summary>
    /// Each of these properties goes through World(), so reading one can create the world file.
    /// </summary>
    public uint WorldClock => WorldData.Clock(World());

    /// <summary>The file's state array, one byte per state.</summary>
    public byte[] WorldStates => WorldData.States(World());
    public uint[] MindBits => WorldData.MindBits(World());

    /// <summary>The maze doors - where each portal's current group is.</summary>
    public QUAVIRA.Core.Fight.PortalState Portals => WorldData.Portals(World());

    /// <summary>Every NPC world record's status.</summary>
    public short[] NpcStatus => WorldData.NpcStatus(World());

    public void WriteWorld(uint clock, IReadOnlyList<uint>? mindBits, IReadOnlyList<byte> states,
        QUAVIRA.Core.Fight.PortalState? portals = null, IReadOnlyList<short>? npcStatus = null)
    {
        // Writes into a fresh array and then sets it, so the array World() returned is not edited
        // in place.
        byte[] bytes = World().ToArray();
        WorldData.Write(bytes, 0, clock, mindBits, states, portals, npcStatus: npcStatus);
        Files.Set("D6WORLD.DAT", bytes);
    }

    /// <summary>Carry a session's world out into the files: its sim clock, its mind bits, its
    /// state bytes, the portal groups and the NPC world-record statuses.</summary>
    public void WriteWorld(QUAVIRA.Core.Composition.WalkWorld world) => WriteWorld(
        world.Simulation.Clock.Seconds, world.Npcs.Npc.MindBits, world.Events?.World.States.All,
        world.Portals, world.Fight.Book.NpcStatus);

    /// <summary>The greeting, made durable: clock rewound to `startSeconds` and state byte 31
    /// set.</summary>
    public void GarethGreets(uint startSeconds)
    {
        byte[] states = WorldStates;
        states[31] = 1;
        WriteWorld(startSeconds, null, states);
    }
}
