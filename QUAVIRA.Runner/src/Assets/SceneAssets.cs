using System.Numerics;
using QUAVIRA.Content;
using QUAVIRA.Content.Bsp;
using QUAVIRA.Content.Models;
using QUAVIRA.Content.Screens;
using QUAVIRA.Content.Terrain;
using QUAVIRA.Content.Textures;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Assets;

/// <summary>The game's stage models, indexed by model name, loaded on demand from the AKG.</summary>
public sealed class SceneAssets(IGameFiles files)
{
    private readonly ModelTextureAnimations _animations = new(files);
    private readonly EffectSpritePictures _effectSprites = new(files);
    private readonly PropModels _props = new(files);
    private readonly ModelGlows _glows = new(files);
    /// <summary>
    /// The model, building, terrain and horizon caches store null as well, so a missing or
    /// unreadable asset is looked up once and never rechecked.
    /// </summary>
    private readonly Dictionary<string, ModelMesh?> _models = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BspMesh?> _buildings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, TerrainMesh?> _terrains = [];
    private readonly Dictionary<int, HorizonGround?> _horizons = [];
    /// <summary>
    /// Floors are keyed by spoke, name and origin together, so the same building at two places gets
    /// two entries.
    /// </summary>
    private readonly Dictionary<(int Spoke, string Name, SceneVec3 Origin), IReadOnlyList<MeshBatch>> _floors = [];

    /// <summary>A model's glow marks, falling back to its base model's.</summary>
    internal IReadOnlyList<ModelGlow> Glows(string name) => _glows.Of(ModelCostume.Split(name).File);

    /// <summary>Every visible building's glow sprites, occluded by the stage's walls.</summary>
    public void GlowSprites(SceneFrame scene, IReadOnlyList<string> modelNames, IReadOnlyList<string> bspNames,
        Vector3 eye, Vector3 forward, List<SceneSprite> into) =>
        GlowSprite.Add(in scene, eye, forward, id => id >= 0 && id < modelNames.Count ? Glows(modelNames[id]) : [],
            place => _sight.Blocked(in scene, bspNames, eye, place), into);

    private readonly BuildingSight _sight = new(files);

    /// <summary>A stage-overlay sprite's picture — an effect frame or a pickup.</summary>
    public TextureImage EffectSprite(SceneSprite sprite) =>
        _effectSprites.Picture(sprite.Item, sprite.Frame, sprite.Blend == SceneSpriteBlend.IndexWeighted);

    /// <summary>A billboarded scene bitmap, loaded and converted once.</summary>
    public TextureImage SpriteBitmap(in SceneBitmap bitmap) => _effectSprites.Bitmap(bitmap);

    /// <summary>A model by name (case-insensitive), with its `MODEL#` costume applied.</summary>
    public ModelMesh? Model(string name)
    {
        // The key is the full name including its costume, so each costume of a base file is built
        // and cached separately.
        if (_models.TryGetValue(name, out var mesh)) return mesh;
        var (path, costume) = ModelCostume.Split(name);
        mesh = files.Exists(path)
            ? new ModelMesh(ModelReader.Parse(files.Read(path)), costume, _props.IsTree(path),
                _props.Floats(path), _props.YLocks(path))
            : null;
        // Texture animations are looked up by the base path, so every costume of a model shares
        // them.
        mesh?.Animate(_animations.Of(path));
        return _models[name] = mesh;
    }

    /// <summary>The model's triangles posed to a frame — `Keep` drops the ones the record keeps apart.</summary>
    public IReadOnlyList<MeshBatch> PosedModel(string name, int frame, bool keep = true) =>
        PosedModel(name, frame, 0, 0, keep);

    /// <summary>The model posed with its `Texture_Timing` phases applied (see `
    /// ModelCache::Add`).</summary>
    public IReadOnlyList<MeshBatch> PosedModel(string name, int frame, ulong texturePhases,
        uint hiddenGroups, bool keep) =>
        Model(name)?.Pose(frame, texturePhases, hiddenGroups, keep) ?? [];

    /// <summary>A model's sprite display bits, posed to a frame.</summary>
    public IReadOnlyList<MeshSprite> PosedSprites(string name, int frame,
        ulong texturePhases = 0, uint hiddenGroups = 0, bool apart = false) =>
        Model(name)?.Sprites(frame, texturePhases, hiddenGroups, apart) ?? [];

    /// <summary>A tree's crown at a frame — empty for anything but a tree (see `Crown`).</summary>
    public MeshSprite? TreeCrown(string name, int frame, ulong texturePhases = 0) =>
        Model(name)?.Crown(frame, texturePhases);

    /// <summary>A model's floating sprites, cleared of their drop (see `Floated`).</summary>
    public MeshSprite? FloatedSprite(string name, int frame, ulong texturePhases = 0,
        uint hiddenGroups = 0) => Model(name)?.Floated(frame, texturePhases, hiddenGroups);

    /// <summary>An attachment slot's per-frame transform, the basis the engine multiplies the
    /// posed model through (`SageRenderableObj::Load_Drawable`) — null when unmodeled.</summary>
    public (SceneVec3 Position, SceneMatrix Rotation)? AttachPoint(string name, int slot, int frame)
    {
        var frames = Model(name)?.Model.Attachments;
        // A slot with no frames returns null, because the clamp below would otherwise index frame
        // -1.
        if (frames is null || slot < 0 || slot >= frames.Count || frames[slot].Frames.Count == 0) return null;
        // The frame is clamped into the attachment's range: with 10 frames, frame 12 uses frame 9
        // and frame -1 uses frame 0.
        var point = frames[slot].Frames[Math.Min(Math.Max(frame, 0), frames[slot].Frames.Count - 1)];
        var matrix = point.Rotation;
        return (new SceneVec3(point.Translation.X, point.Translation.Y, point.Translation.Z),
            new SceneMatrix(matrix.M11, matrix.M12, matrix.M13, matrix.M21, matrix.M22, matrix.M23, matrix.M31, matrix.M32, matrix.M33));
    }

    /// <summary>A stage's distant ground — null for a spoke that has none.</summary>
    public HorizonGround? Horizon(int spoke)
    {
        if (_horizons.TryGetValue(spoke, out var ground)) return ground;
        ground = HorizonGround.Load(files, spoke);
        _horizons[spoke] = ground;
        return ground;
    }

    /// <summary>The stage's terrain — null when its TMR is missing or unrenderable.</summary>
    public TerrainMesh? Terrain(int spoke)
    {
        if (_terrains.TryGetValue(spoke, out var mesh)) return mesh;
        // The spoke is padded to two digits, so spoke 3 reads "SPOKE03.TMR" and spoke 12 reads
        // "SPOKE12.TMR".
        var name = $"SPOKE{spoke:00}.TMR";
        mesh = files.Exists(name)
            ? new TerrainMesh(TerrainMapReader.Parse(files.Read(name)), files, spoke)
            : null;
        return _terrains[spoke] = mesh;
    }

    /// <summary>A stage's shadow stencil (shadow00.bmp) as a white picture — null when absent.</summary>
    public TextureImage? ShadowPicture()
    {
        if (!files.Exists("shadow00.bmp")) return null;
        var shadow = IndexedPictureReader.Read(files.Read("shadow00.bmp"), "shadow00.bmp");
        // Only the alpha byte is written: index 0 gives 0, any other index gives 255. This picture
        // is not cached, so every call reads the file again.
        var rgba = new byte[shadow.Width * shadow.Height * 4];
        for (var i = 0; i < shadow.Pixels.Length; i++)
            rgba[i * 4 + 3] = shadow.Pixels[i] == 0 ? (byte)0 : (byte)255;
        return new TextureImage(shadow.Width, shadow.Height, rgba);
    }

    /// <summary>A level's skydrop.m2k — its shading columns along a horizontal band, null when
    /// absent.</summary>
    public TextureImage? SkyBand()
    {
        if (!files.Exists("skydrop.m2k")) return null;
        var sky = SkyDropReader.Parse(files.Read("skydrop.m2k"));
        var rgba = new byte[sky.Width * sky.Height * 4];
        for (var j = 0; j < sky.Height; j++)
            for (var column = 0; column < sky.Width; column++)
                Rgb565.Write(sky.Color(column, j), 255, rgba, (j * sky.Width + column) * 4);
        return new TextureImage(sky.Width, sky.Height, rgba);
    }

    /// <summary>The level family's sun and moon billboard pictures — null until all three decode.</summary>
    public (TextureImage Sun, TextureImage Moon)? SunAndMoon()
    {
        if (!files.Exists("sunmap.bmp") || !files.Exists("sunalpha.bmp") || !files.Exists("moonmap.bmp"))
            return null;
        var sun = RgbPictureReader.Read(files.Read("sunmap.bmp"), "sunmap.bmp");
        var alpha = IndexedPictureReader.Read(files.Read("sunalpha.bmp"), "sunalpha.bmp");
        var moon = RgbPictureReader.Read(files.Read("moonmap.bmp"), "moonmap.bmp", 0x00FF0000);
        // Sun alpha is copied per pixel index into the sun's own pixels, so both pictures must be
        // the same size.
        if (alpha.Width != sun.Width || alpha.Height != sun.Height) return null;
        for (var i = 0; i < alpha.Pixels.Length; i++) sun.Rgba[i * 4 + 3] = alpha.Pixels[i];
        // Pure-black moon pixels become transparent. Every other pixel keeps its decoded alpha.
        for (var i = 0; i < moon.Rgba.Length; i += 4)
            moon.Rgba[i + 3] = moon.Rgba[i] == 0 && moon.Rgba[i + 1] == 0 && moon.Rgba[i + 2] == 0 ? (byte)0 : moon.Rgba[i + 3];
        return (new TextureImage(sun.Width, sun.Height, sun.Rgba), new TextureImage(moon.Width, moon.Height, moon.Rgba));
    }


    /// <summary>A stage's tree borders (`treedrop`/`ttopdrop` for the forest stages, `palmdrop`/`ptopdrop`
    /// for the jungle's jp_r_ruins_2) as one picture — the top bitmap's rows under the bottom's.</summary>
    public TreeDropPicture? TreeDrop(int spoke)
    {
        // Only spokes 0, 3 and 11 have tree borders. Every other spoke gets empty names and
        // returns null below.
        var (bottomName, topName) = spoke switch
        {
            0 or 3 => ("treedrop", "ttopdrop"),
            11 => ("palmdrop", "ptopdrop"),
            _ => ("", "")
        };
        // All four files must exist: the .bmp and the .p16 of both the top and the bottom.
        if (bottomName.Length == 0 || new[] { bottomName, topName }.Any(n => !files.Exists(n + ".bmp") || !files.Exists(n + ".p16")))
            return null;
        var top = IndexedBitmapReader.Parse(files.Read(topName + ".bmp"));
        var bottom = IndexedBitmapReader.Parse(files.Read(bottomName + ".bmp"));
        // The two bitmaps share one row width, so widths must match. Heights may differ.
        if (top.Width != bottom.Width) return null;
        var topLut = ShadeTableReader.Parse(files.Read(topName + ".p16"));
        var bottomLut = ShadeTableReader.Parse(files.Read(bottomName + ".p16"));
        var width = bottom.Width;
        // The top bitmap fills the first rows and the bottom follows: a 16-row top over a 48-row
        // bottom gives 64 rows, and row 20 reads bottom row 4.
        var height = top.Height + bottom.Height;
        var rgba = new byte[width * height * 4];
        for (var j = 0; j < height; j++)
            for (var i = 0; i < width; i++)
            {
                var fromTop = j < top.Height;
                var index = fromTop ? top[i, j] : bottom[i, j - top.Height];
                // Both halves use shade row 31. Index 0 is transparent only in the top half; the
                // bottom half is always opaque.
                Rgb565.Write((fromTop ? topLut : bottomLut).Color(31, index),
                    fromTop && index == 0 ? (byte)0 : (byte)255, rgba, (j * width + i) * 4);
            }
        return new TreeDropPicture(new TextureImage(width, height, rgba), top.Height);
    }

    /// <summary>The rows of the stage's whole tree-border picture — 0 when the stage has none.</summary>
    public int TreeDropRows(int spoke) => TreeDrop(spoke)?.Image.Height ?? 0;

    /// <summary>A building's BSP geometry and wad, null when its set is missing or unreadable.</summary>
    public BspMesh? Building(string name)
    {
        if (_buildings.TryGetValue(name, out var mesh)) return mesh;
        mesh = BuildBuilding(name);
        _buildings[name] = mesh;
        return mesh;
    }

    private BspMesh? BuildBuilding(string name)
    {
        // A building needs both its .bsp and its .twd, or it is null.
        if (new[] { ".bsp", ".twd" }.Any(e => !files.Exists(name + e))) return null;
        return new BspMesh(BspLevel.Parse(files.Read(name + ".bsp")), TextureWadReader.Parse(files.Read(name + ".twd")));
    }

    /// <summary>The stage's terrain pieces under a building — the pit's floor, in place; nothing
    /// when the building has no terrain pieces or the stage no terrain.</summary>
    public IReadOnlyList<MeshBatch> Floor(int spoke, string name, SceneVec3 origin)
    {
        if (_floors.TryGetValue((spoke, name, origin), out var floor)) return floor;
        var at = new Vector3(origin.X, origin.Y, origin.Z);
        var building = Building(name);
        // Terrain is only loaded when the building has terrain faces.
        var terrain = building is { TerrainFaces.Count: > 0 } ? Terrain(spoke) : null;
        floor = terrain is null ? []
            : terrain.Floor(building!.TerrainFaces.Select(face => face.Select(c => c + at).ToArray()));
        return _floors[(spoke, name, origin)] = floor;
    }
}
