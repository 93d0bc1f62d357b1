using QUAVIRA.Content;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Screens;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Content.Records;
using QUAVIRA.Content.Saves;

namespace QUAVIRA.Runner.Walk;

/// <summary>Builds a spoke's outdoor walk world for a party arriving from the town:
/// one <see cref="LevelLoader.Load"/> over a save made from the level's own
/// segment, the party's members, fresh world states and the given seed. The
/// start it returns is not marked as restored from a save.</summary>
public static class NewGameWorld
{
    /// <summary>
    /// Spoke 3 gives D6SEG03.GAM.
    /// </summary>
    public static string SegmentFile(int spoke) => $"D6SEG{spoke:00}.GAM";

    /// <summary>
    /// A level can be entered from the town only when its SPOKE##.TMR file exists.
    /// </summary>
    public static bool CanEnter(IGameFiles files, int spoke) => files.Exists($"SPOKE{spoke:00}.TMR");

    /// <summary>The clock a fresh game starts at, in seconds.</summary>
    public static uint StartSeconds()
    {
        var clock = new QUAVIRA.Core.Frame.WorldClock();
        clock.SetDayHourMinute(600);
        return clock.Seconds;
    }

    public static WalkStart Start(IGameFiles files, TownParty party,
        RosterFile roster, int spoke, uint clockSeconds, uint seed, LevelSegment? segment = null,
        byte[]? worldStates = null, uint[]? mindBits = null, QUAVIRA.Core.Fight.PortalState? portals = null,
        short[]? npcStatus = null)
    {
        // Throws when the level has no outdoor map; nothing is loaded.
        if (!CanEnter(files, spoke))
            throw new ContentFormatException($"level {spoke} has no outdoor map: a party from the town enters only such a level");
        // Each member's place is its index in the town party, so the save keeps the party's order.
        var members = party.Members.Select((m, place) => SaveGameReader.MemberOf(roster.RecordOf(m), place)).ToList();
        // The party order is 0 to count-1, and the six-entry arrays start zeroed.
        var save = new SaveGame("", "", spoke, Enumerable.Range(0, members.Count).ToArray(),
            new int[6], 0, 0, new QUAVIRA.Core.Vec3[6], false, clockSeconds, members)
        {
            Segment = segment ?? (files.Exists(SegmentFile(spoke))
                ? SegmentReader.Parse(files.Read(SegmentFile(spoke))) : null),
            WorldStates = worldStates ?? new byte[WorldStateBytes],
            ReadyModes = [.. Enumerable.Repeat(TalkReadyMode, 6)],
            ReadyTargets = [.. Enumerable.Repeat(1, 6)],
            NpcMindBits = mindBits ?? new uint[MindWords],
            NpcStatus = npcStatus ?? WorldData.NpcStatus(WorldData.New())
        };
        // Portals are set after the initializer; null leaves the save without portal state.
        save = save with { Portals = portals };
        var start = LevelLoader.Load(save, files);
        // The loaded start keeps everything except three things: the seed is replaced, every
        // member goes through FromTown, and the start is marked as not restored.
        return start with { Game = start.Game with
            {
                RandomSeed = seed, Members = [.. start.Game.Members.Select(m => m.FromTown())],
                RestoredFromSave = false } };
    }

    private const int MindWords = 160;
    private const int WorldStateBytes = 4096;
    private const int Members = 6;

    /// <summary>The ready mode every town party member starts in, each with target
    /// member 1.</summary>
    private const int TalkReadyMode = 21;
}
