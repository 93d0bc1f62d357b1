using System.Numerics;
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common;

/// <summary>
/// The software renderer: a scene frame drawn into a <see cref="Framebuffer"/> on the CPU, with the pick
/// of whatever won each pixel (<see cref="Framebuffer.PickAt"/>). The stage's terrain and the floors under
/// its buildings, the buildings with their moving models, and the objects posed at their frames, each
/// batch placed (<see cref="PlacedBatch"/>) and filled by the <see cref="TriangleRasterizer"/> through the
/// camera's <see cref="ViewTransform"/>. The objects' own sprites, tree crowns and floated sprites, and the
/// frame's effect sprites and bitmaps, stand as cards facing the view as the GPU renderer places them, lit
/// and picked as it does; an object's translucency mixes it. Water, sky and shadows are the GPU renderer's alone.
/// </summary>
/// <param name="modelNames">The scene's model names, by <see cref="SceneObject.ModelId"/>.</param>
/// <param name="bspNames">The scene's building names, by <see cref="SceneBspPlacement.BspId"/>.</param>
public sealed class SceneRenderer(SceneAssets assets, IReadOnlyList<string> modelNames, IReadOnlyList<string> bspNames)
{
    private static readonly SceneMatrix Identity = new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    /// <summary>The styles that mix with what is drawn behind them rather than hide it.</summary>
    private const MeshStyle Mixing = MeshStyle.Translucency | MeshStyle.UnlitBlend | MeshStyle.IndexWeighted;

    /// <summary>A card's corners, a unit square about its middle with its picture over it, and its two triangles.</summary>
    private static readonly float[] Card =
    [
        -0.5f, 0.5f, 0, 0, 0, 1, 0, 0,
        0.5f, 0.5f, 0, 1, 0, 1, 0, 0,
        0.5f, -0.5f, 0, 1, 1, 1, 0, 0,
        -0.5f, -0.5f, 0, 0, 1, 1, 0, 0,
    ];
    private static readonly int[] CardTriangles = [0, 1, 2, 0, 2, 3];

    private readonly TriangleRasterizer _rasterizer = new();
    private readonly List<(PlacedBatch Placed, int Pick, float Alpha)> _solid = [];
    private readonly List<(PlacedBatch Placed, int Pick, float Alpha)> _mixed = [];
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

        var look = ViewPoint.Of(scene.Camera);
        foreach (ref readonly var o in scene.ObjectSpan)
            AddObject(in o, in look);

        // The effects' sprites are unlit and pick nothing; a bitmap's takes the frame's bitmap as its picture.
        var bitmaps = scene.BitmapSpan;
        foreach (ref readonly var sprite in scene.SpriteSpan)
        {
            var picture = SceneSprite.BitmapOf(sprite.Item) is int bitmap
                ? bitmap < bitmaps.Length ? assets.SpriteBitmap(in bitmaps[bitmap]) : null
                : assets.EffectSprite(sprite);
            if (picture is null || SpriteCard.Placing(in sprite, in look) is not { } card)
                continue;
            // An opaque sprite is cut where its picture is clear, a weighted one or a glow weighs its
            // picture by its alpha, and the rest blend by it.
            var style = sprite.Blend switch
            {
                SceneSpriteBlend.Opaque => MeshStyle.Transparency,
                SceneSpriteBlend.IndexWeighted or SceneSpriteBlend.ClippedAdditive => MeshStyle.IndexWeighted,
                _ => MeshStyle.UnlitBlend,
            };
            Add(new MeshBatch(Card, CardTriangles, picture, null, style), card.Rows, Vec3(card.At),
                SpriteCard.Shading(sprite.Blend), ScenePick.None, sprite.Alpha);
        }

        var view = ViewTransform.For(scene.Camera, target.Width, target.Height);
        // What hides what is behind it goes first, so what mixes with it finds it there.
        foreach (var (placed, pick, alpha) in _solid.Concat(_mixed))
        {
            _rasterizer.CurrentPick = pick;
            _rasterizer.CurrentAlpha = alpha;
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

    private void AddObject(in SceneObject o, in ViewPoint look)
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
        // Translucency counts in eighths: 2 leaves alpha 0.75, and 8 leaves 0.
        float alpha = o.Translucency > 0 ? 1 - o.Translucency / 8f : 1;
        int pick = ScenePick.Object(o.Id);
        string name = modelNames[o.ModelId];
        foreach (var batch in assets.PosedModel(name, o.Frame, o.TexturePhases, o.HiddenGroups, true))
            Add(batch, orientation, position, brightness, pick, alpha);
        // The model's own sprites stand at their points as the object is placed, with its light and pick.
        foreach (var sprite in assets.PosedSprites(name, o.Frame, o.TexturePhases, o.HiddenGroups, true))
            AddSprite(sprite, Placed(sprite, orientation, position), in look, brightness, pick, alpha);
        // A tree's crown, under a fixed light only, is pulled toward the eye and picks nothing; a floating
        // model's floated sprite is pulled from the object's place and picks it. Both are drawn whole.
        var place = new Vector3(position.X, position.Y, position.Z);
        if (o.Light < 0 && assets.TreeCrown(name, o.Frame, o.TexturePhases) is { } crown
            && TreeCrown.Pulled(Placed(crown, orientation, position), look.Eye) is var top && TreeCrown.Shown(top, look.Eye))
            AddSprite(crown, top, in look, brightness, ScenePick.None, 1);
        if (assets.FloatedSprite(name, o.Frame, o.TexturePhases, o.HiddenGroups) is { } floated)
            AddSprite(floated, FloatSprite.Pulled(Placed(floated, orientation, position), place, look.Eye), in look,
                brightness, pick, 1);
    }

    /// <summary>A model's sprite point as its object is placed.</summary>
    private static Vector3 Placed(MeshSprite sprite, SceneMatrix orientation, SceneVec3 position) =>
        GlowSprite.Place(new Vector3(sprite.X, sprite.Y, sprite.Z), orientation, position);

    private static SceneVec3 Vec3(Vector3 at) => new(at.X, at.Y, at.Z);

    /// <summary>A model's sprite as a card at its place: an upright one turns about the vertical to face the eye,
    /// any other faces the view in its rolled plane. It is cut where its picture is clear, hiding and picking
    /// as the GPU renderer's masked parts do.</summary>
    private void AddSprite(MeshSprite sprite, Vector3 at, in ViewPoint look, float brightness, int pick, float alpha)
    {
        var (right, up) = sprite.YLocked ? (UprightSprite.Right(at, look.Eye, look.SpriteRight), Vector3.UnitY)
            : (look.SpriteRight, look.SpriteUp);
        Add(new MeshBatch(Card, CardTriangles, sprite.Texture, null, MeshStyle.Transparency),
            SpriteCard.Rows(right * sprite.Width, up * sprite.Height, look.Forward), Vec3(at), brightness, pick, alpha);
    }

    private void Add(MeshBatch batch, SceneMatrix rotation, SceneVec3 offset, float brightness, int pick, float alpha = 1) =>
        ((batch.Style & Mixing) != 0 || alpha < 1 ? _mixed : _solid).Add((new PlacedBatch(batch, rotation, offset, brightness), pick, alpha));
}
