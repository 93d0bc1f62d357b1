using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common;

/// <summary>
/// The software renderer: a scene frame drawn into a <see cref="Framebuffer"/> on the CPU, with the pick
/// of whatever won each pixel (<see cref="Framebuffer.PickAt"/>). The stage's terrain and the floors under
/// its buildings, the buildings with their moving models, and the objects posed at their frames, each
/// batch placed (<see cref="PlacedBatch"/>) and filled by the <see cref="TriangleRasterizer"/> through the
/// camera's <see cref="ViewTransform"/>. Sprites, water, sky and shadows are the GPU renderer's alone.
/// </summary>
/// <param name="modelNames">The scene's model names, by <see cref="SceneObject.ModelId"/>.</param>
/// <param name="bspNames">The scene's building names, by <see cref="SceneBspPlacement.BspId"/>.</param>
public sealed class SceneRenderer(SceneAssets assets, IReadOnlyList<string> modelNames, IReadOnlyList<string> bspNames)
{
    private static readonly SceneMatrix Identity = new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    /// <summary>The styles that mix with what is drawn behind them rather than hide it.</summary>
    private const MeshStyle Mixing = MeshStyle.Translucency | MeshStyle.UnlitBlend;

    private readonly TriangleRasterizer _rasterizer = new();
    private readonly List<(PlacedBatch Placed, int Pick)> _solid = [];
    private readonly List<(PlacedBatch Placed, int Pick)> _mixed = [];
    private readonly Dictionary<SceneObjectId, (SceneMatrix Orientation, SceneVec3 Position, int Model, int Frame)> _placed = [];

    /// <summary>Draws the scene over a cleared picture: the fog's colour wherever nothing is drawn, and no pick.</summary>
    public void Render(in SceneFrame scene, Framebuffer target)
    {
        var fog = scene.Atmosphere.FogColor;
        target.Clear(fog.R, fog.G, fog.B);
        _solid.Clear();
        _mixed.Clear();
        _placed.Clear();

        // The ground picks nothing.
        if (assets.Terrain(scene.Spoke) is { } terrain)
            // Chunks are 16 tiles a side and the count rounds up: 40 tiles give chunks 0, 1 and 2.
            for (int cy = 0; cy * 16 < terrain.Height; cy++)
                for (int cx = 0; cx * 16 < terrain.Width; cx++)
                    foreach (var batch in terrain.Chunk(cx, cy))
                        Add(batch, Identity, default, 1, ScenePick.None);

        foreach (var placement in scene.PlacementSpan)
        {
            if ((uint)placement.BspId >= (uint)bspNames.Count)
                continue;
            string name = bspNames[placement.BspId];
            // The floors are the terrain's own pieces, already in place.
            foreach (var batch in assets.Floor(scene.Spoke, name, placement.Origin))
                Add(batch, Identity, default, 1, ScenePick.None);
            if (assets.Building(name) is not { } building)
                continue;
            for (int model = 0; model < building.ModelBatches.Count; model++)
            {
                // A model the scene moves takes its turn and its offset within the building.
                var (rotation, offset) = Moved(in scene, placement.BspId, model);
                var at = new SceneVec3(placement.Origin.X + offset.X, placement.Origin.Y + offset.Y, placement.Origin.Z + offset.Z);
                foreach (var batch in building.ModelBatches[model])
                    Add(batch, rotation, at, 1, ScenePick.BspModel(placement.BspId, model));
            }
        }

        foreach (ref readonly var o in scene.ObjectSpan)
            AddObject(in o);

        var view = ViewTransform.For(scene.Camera, target.Width, target.Height);
        // What hides what is behind it goes first, so what mixes with it finds it there.
        foreach (var (placed, pick) in _solid.Concat(_mixed))
        {
            _rasterizer.CurrentPick = pick;
            _rasterizer.Draw(target, in view, in placed);
        }
    }

    /// <summary>A building's model as the scene has moved it; unturned and in place when it has not.</summary>
    private static (SceneMatrix Rotation, SceneVec3 Offset) Moved(in SceneFrame scene, int bspId, int model)
    {
        foreach (ref readonly var moved in scene.ModelSpan)
            if (moved.BspId == bspId && moved.Model == model)
                return (moved.Rotation, moved.Offset);
        return (Identity, default);
    }

    private void AddObject(in SceneObject o)
    {
        var orientation = o.Orientation;
        var position = o.Position;
        // An object hung on a part of its parent sits at that part's place on the parent's own
        // placement; the parent is placed earlier in the frame, and one not found leaves the object where it is.
        if (!o.Parent.IsNone && _placed.TryGetValue(o.Parent, out var parent)
            && (uint)parent.Model < (uint)modelNames.Count
            && assets.AttachPoint(modelNames[parent.Model], o.AttachPoint, parent.Frame) is { } attach)
        {
            var (at, like) = o.Fit.Within(attach);
            (position, orientation) = new SceneFit(at, like).Within((parent.Position, parent.Orientation));
        }
        _placed[o.Id] = (orientation, position, o.ModelId, o.Frame);
        // A hidden object, or one of no model, stays placed for its children and is not drawn.
        if (!o.Visible || (uint)o.ModelId >= (uint)modelNames.Count)
            return;
        // The lighting level maps to brightness: level 0 gives 1/32 and level 31 gives 1.
        float brightness = (SpriteLight.Level(o.Light, o.PointLight, o.FullyLit, 0, 0, 0, perPixel: true) + 1) / 32f;
        foreach (var batch in assets.PosedModel(modelNames[o.ModelId], o.Frame, o.TexturePhases, o.HiddenGroups, true))
            Add(batch, orientation, position, brightness, ScenePick.Object(o.Id));
    }

    private void Add(MeshBatch batch, SceneMatrix rotation, SceneVec3 offset, float brightness, int pick) =>
        ((batch.Style & Mixing) != 0 ? _mixed : _solid).Add((new PlacedBatch(batch, rotation, offset, brightness), pick));
}
