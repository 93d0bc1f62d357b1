namespace QUAVIRA.Recording.Marks;

using System.Globalization;
using QUAVIRA.Runner.Walk;

public static partial class InspectFacts
{
    /// <summary>
    /// The facts about a building's model the game's hit test named: the building's file, the model
    /// within it and where that model stands (the building's origin plus the model's offset).
    /// </summary>
    private static PointFacts Building(
        WalkGame game, in global::QUAVIRA.HostApi.SceneFrame scene, int pick, uint tag, string tagText)
    {
        int bsp = global::QUAVIRA.HostApi.ScenePick.BspOf(pick);
        int model = global::QUAVIRA.HostApi.ScenePick.ModelOf(pick);
        // The file is named only when the id indexes BspNames, as a figure's model is.
        string file = bsp < game.BspNames.Count ? game.BspNames[bsp] : "";
        string position = "";
        foreach (var placement in scene.PlacementSpan)
        {
            if (placement.BspId != bsp)
            {
                continue;
            }

            // A model the frame did not place is reported at the building's origin.
            var at = placement.Origin;
            foreach (var placed in scene.ModelSpan)
            {
                if (placed.BspId == bsp && placed.Model == model)
                {
                    at = new(at.X + placed.Offset.X, at.Y + placed.Offset.Y, at.Z + placed.Offset.Z);
                    break;
                }
            }

            position = Triple(at.X, at.Y, at.Z);
            break;
        }

        // A nonzero tag names the door the model belongs to.
        string record = $"model {model.ToString(CultureInfo.InvariantCulture)}" + (tag == 0 ? "" : ", door");
        return new("building", pick, tagText, Path.GetFileNameWithoutExtension(file), file, "", record, position, "", "");
    }

    /// <summary>The scene's object the pick names, near or far; null when the frame holds none.</summary>
    private static global::QUAVIRA.HostApi.SceneObject? Find(in global::QUAVIRA.HostApi.SceneFrame scene, int pick)
    {
        foreach (var o in scene.ObjectSpan)
        {
            if (o.Id.Value == pick)
            {
                return o;
            }
        }

        foreach (var o in scene.FarObjectSpan)
        {
            if (o.Id.Value == pick)
            {
                return o;
            }
        }

        return null;
    }
}
