namespace QUAVIRA.Recording.Marks;

using System.Globalization;
using QUAVIRA.Runner.Walk;

/// <summary>
/// What the game said about one point on its own screen.
/// </summary>
public static partial class InspectFacts
{
    /// <summary>The value rounded to a whole number.</summary>
    private static string Num(float v) =>
        (float.Round(v) + 0).ToString("F0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each coordinate goes through Num, which rounds half to even and adds 0 so negative zero
    /// prints as 0: (1.6, -0.4, 2.5) gives "x 2, y 0, z 2".
    /// </summary>
    private static string Triple(float x, float y, float z) => $"x {Num(x)}, y {Num(y)}, z {Num(z)}";

    /// <summary>
    /// The facts about the object the game's own hit test named: the variables its scripts
    /// read, which a guess from the pixels never has, ready to sit in a recording.
    /// </summary>
    /// <param name="scene">The frame whose pixels were measured.</param>
    /// <param name="pick">The pick at the press's pixel, <c>-1</c> for nothing.</param>
    public static PointFacts Of(WalkGame game, in global::QUAVIRA.HostApi.SceneFrame scene, int pick)
    {
        // Only -1 means nothing was hit; any other value, negative or not, goes on to the lookup.
        if (pick == -1)
        {
            return PointFacts.Nothing;
        }

        uint tag = game.Scene.TagOf(pick);
        // A zero tag gives empty text rather than "00000000"; others pad to eight hex digits,
        // 0x1A4 giving "000001A4".
        string tagText = tag == 0 ? "" : tag.ToString("X8", CultureInfo.InvariantCulture);

        return global::QUAVIRA.HostApi.ScenePick.IsBspModel(pick) ? Building(game, in scene, pick, tag, tagText) : Thing(game, in scene, pick, tag, tagText);
    }

    private static PointFacts Thing(
        WalkGame game, in global::QUAVIRA.HostApi.SceneFrame scene, int pick, uint tag, string tagText)
    {
        global::QUAVIRA.HostApi.SceneObject? pickedObject = Find(in scene, pick);
        string model = "";
        IReadOnlyList<int> costumes = [];
        // The model is named only when the object was found and its id indexes ModelNames;
        // otherwise model and costumes stay empty.
        if (pickedObject is { ModelId: >= 0 and int id } && id < game.ModelNames.Count)
        {
            (model, costumes) = QUAVIRA.Runner.Assets.ModelCostume.Split(game.ModelNames[id]);
        }

        var reference = new global::QUAVIRA.Core.World.ObjectRef(tag);
        // A zero tag is taken as an effect or part before any flag is read; after that the first
        // of creature, item and prop that holds wins.
        string kind = tag == 0 ? "effect or part" : reference.IsCreature ? "creature" : reference.IsItem ? "item" : reference.IsProp ? "prop" : "object";
        string position = pickedObject is { } ? Triple(pickedObject.Value.Position.X, pickedObject.Value.Position.Y, pickedObject.Value.Position.Z) : "";
        string lighting = pickedObject is { } ? $"light {pickedObject.Value.Light}, point light {pickedObject.Value.PointLight}" : "";

        // Record appends the tile to position through ref, and arguments run left to right, so the
        // position passed after it already carries the tile.
        return new(kind, pick, tagText, Path.GetFileNameWithoutExtension(model), model, string.Join('.', costumes), Record(game, reference, ref position), position, lighting, "");
    }

    /// <summary>What world state the runtime's own object record holds for the reference.</summary>
    private static string Record(
        WalkGame game,
        global::QUAVIRA.Core.World.ObjectRef reference, ref string place)
    {
        global::QUAVIRA.Core.World.ObjectWorld objects = game.World.World;
        int index = reference.Index;

        // The tile is added only when the runtime holds a record for the slot.
        if (reference.IsCreature && objects.CreatureObjects.TryGetValue(index, out global::QUAVIRA.Core.Physics.WorldObject? creatureObject))
        {
            place += $", tile {creatureObject.TileX} {creatureObject.TileZ}";
            return creatureObject.Creature is { } creature ? $"creature slot {index}, level {creature.Level}, hit points {creature.HitPoints}/{creature.MaxHitPoints}" : $"creature slot {index}";
        }

        if ((reference.IsItem || reference.IsProp) && objects.TerrainObjects.TryGetValue(index, out global::QUAVIRA.Core.Physics.WorldObject? thing))
        {
            place += $", tile {thing.TileX} {thing.TileZ}";
            return $"{(reference.IsItem ? "item" : "prop")} slot {index}";
        }

        // With no record found, a nonzero reference still reports its slot and a zero one reports
        // nothing.
        return reference.Value == 0 ? "" : $"slot {index}";
    }

    /// <summary>Which level the session sits on and where its eye and its leader are.</summary>
    public static string Camera(WalkGame game, in global::QUAVIRA.HostApi.SceneFrame scene)
    {
        // The eye comes from the measured frame, the party from the live scene.
        global::QUAVIRA.HostApi.SceneVec3 eye = scene.Camera.Position;
        global::QUAVIRA.HostApi.SceneVec3 leader = game.Scene.Leader.Position;
        return $"level {scene.Spoke}, eye {Triple(eye.X, eye.Y, eye.Z)}, party at {Triple(leader.X, leader.Y, leader.Z)}";
    }
}
