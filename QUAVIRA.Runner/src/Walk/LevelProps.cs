using QUAVIRA.Content.Records;
using QUAVIRA.Content.Saves;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Runner.Assets;
using TreasureEntry = QUAVIRA.Core.Items.TreasureEntry;

namespace QUAVIRA.Runner.Walk;

/// <summary>Places the level's scenic objects, then restores the segment's saved
/// prop states and starts the props' animations and sounds.</summary>
public static class LevelProps
{
    /// <summary>
    /// Scenery is placed first; the saved prop states and the prop animations and sounds are then
    /// applied to the world's terrain objects.
    /// </summary>
    public static void Place(WalkWorld world, WalkStart start)
    {
        var bodies = new List<WorldObject>();
        foreach (var foliage in start.Foliage)
        {
            // The world maps each foliage record to a kind. A null entry for that kind places
            // nothing.
            var scenic = foliage.ByKind[world.FoliageKinds[foliage.Record]];
            if (scenic != null) bodies.Add(world.Load.PlaceObject(scenic.Placed));
        }
        bodies.AddRange(start.Objects.Select(scenic => world.Load.PlaceObject(scenic.Placed)));
        world.PlacedProps = bodies;
        // The fire props' emitters start over the placed objects, with or without events.
        world.PropFires.Start(world.World.TerrainObjects, start.Game.Props);
        var events = world.Events;
        // Without an event world the placed bodies are still kept, but saved states, animations
        // and prop sounds are all skipped.
        if (events == null) return;
        var props = start.Save?.Segment?.Events;
        if (props != null) SegmentProps.Restore(events.World, props);
        WalkPropAnimations.Start(world.World.TerrainObjects, start.Game.Props,
            events.DeedState, start.Game.FreshEntries != null);
        events.StartPropSounds(world.World.TerrainObjects, start.Game.Props);
    }
}

/// <summary>The level's treasure records and lists, read from D6TREAS.DAT and
/// D6TRLIST.DAT, and its trap records with the save's trap states folded in.</summary>
public static class LevelTreasure
{
    private const string TreasureFile = "D6TREAS.DAT", ListFile = "D6TRLIST.DAT";
    /// <summary>The level's trap records D6TRAP##.DAT, each saved entry's state
    /// laid over the file's: the kinds, the type, the state, the inspected flag,
    /// the set-offs and the run times. No file gives none, and a saved entry that
    /// names a trap past the file's count is skipped.</summary>
    public static IReadOnlyList<Trap> Traps(int spoke, SegmentEvents? saved, IGameFiles files)
    {
        // Spoke 7 reads D6TRAP07.DAT.
        var name = $"D6TRAP{spoke:00}.DAT";
        if (!files.Exists(name)) return Array.Empty<Trap>();
        var types = TrapReader.Read(files.Read(name));
        foreach (var state in saved?.Traps ?? Array.Empty<QUAVIRA.Content.Saves.SavedTrap>())
        {
            // A saved entry whose trap index is negative or past the file's count is skipped
            // rather than thrown on.
            if (state.Trap < 0 || state.Trap >= types.Count) continue;
            var trap = types[state.Trap];
            trap.Kinds = state.Mask;
            trap.Kind = state.Type;
            trap.State = state.Locked;
            trap.Inspected = state.Difficulty;
            trap.SetOffs = state.Attempts;
            // Copies only as many run times as both sides hold. With 4 ratings and 6 saved run
            // times, 4 are copied and the extra 2 are dropped.
            for (var run = 0; run < trap.Ratings.Length && run < state.RunTime.Count; run++)
            {
                trap.Ratings[run] = state.RunTime[run];
            }
        }
        return types;
    }

    /// <summary>The treasure tables in the file's order; none without the file.</summary>
    public static IReadOnlyList<IReadOnlyList<TreasureEntry>> Records(IGameFiles files) =>
        files.Exists(TreasureFile)
            ? TreasureTables.Records(files.Read(TreasureFile)) : Array.Empty<IReadOnlyList<TreasureEntry>>();

    /// <summary>
    /// The treasure lists in the file's order, or none without the file.
    /// </summary>
    public static IReadOnlyList<TreasureList> Lists(IGameFiles files) =>
        files.Exists(ListFile)
            ? TreasureTables.Lists(files.Read(ListFile)) : Array.Empty<TreasureList>();
}
