using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SDL;
using QUAVIRA.Host.Common;
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl.Gpu;

/// <summary>
/// Renders the dungeon from a <see cref="SceneFrame"/>: the level geometry and the 3D models, each
/// new batch of which (a model's poses, a level's surfaces) is uploaded to the GPU the first time a
/// frame names it and kept.
/// </summary>
internal sealed partial class GpuRenderer : IDisposable
{
    ViewPoint _crownView;

    const int ShadeRows = 32;
    /// <summary>
    /// The arena holds 2,097,152 vertices and 6,291,456 indices, three indices for each vertex.
    /// </summary>
    const int ArenaVertices = 2 * 1024 * 1024;
    const int ArenaIndices = 6 * 1024 * 1024;

    /// <summary>The part style bits: alpha-tested, and blended.</summary>
    const int MaskedStyle = 1;
    const int BlendedStyle = 2;

    readonly GpuDevice _gpu;
    readonly GpuUploads _uploads;
    readonly GpuTextures _textures;
    readonly GpuArena _arena;
    readonly PoseCache _poses;

    /// <summary>The engine's assets, for the poses an uploaded frame numbers.</summary>
    readonly SceneAssets _assets;

    /// <summary>The world models' names, in object-model order.</summary>
    readonly IReadOnlyList<string> _modelNames;

    /// <summary>A level's name for each model it names, in level-model order.</summary>
    readonly IReadOnlyList<string> _bspNames;

    /// <summary>How the world fades into its recorded sky.</summary>
    readonly Atmosphere _atmosphere;

    readonly FogTables _fogTables = new();

    readonly LightSources _lights;

    readonly SkyPass _skyPass;

    readonly unsafe SDL_GPUTexture* _pickColour;
    readonly unsafe SDL_GPUTexture* _pickDepth;
    readonly unsafe SDL_GPUTransferBuffer* _pickRead;

    /// <summary>The picture shadows are drawn with.</summary>
    readonly TextureImage _shadowPicture;

    LevelGeometry _level;

    unsafe SDL_GPUTexture* _colour;
    unsafe SDL_GPUTexture* _depth;
    unsafe SDL_GPUTexture* _picture;
    unsafe SDL_GPUTransferBuffer* _pictureRead;
    (int Width, int Height) _targetSize;
    (int Width, int Height) _pictureSize;

    /// <summary>The gamma correction every lit fragment takes; 1 leaves the lightmap as stored.</summary>
    public float Gamma { get; set; } = 1.0f;

    /// <summary>One world object singled out to be drawn apart from the world around it.</summary>
    public int BodyObject { get; set; } = -1;

    /// <summary>
    /// The body collects geometry of its own, kept apart from the world's own collection.
    /// </summary>
    bool _collectingBody;

    /// <summary>The position and facing a collecting body's parts are gathered at.</summary>
    Vector3 _bodyAt;

    Vector3 _bodyFacing;

    readonly List<DrawItem> _bodyOpaque = [];

    readonly List<DrawItem> _bodyMasked = [];

    /// <summary>The targets the body picture renders onto.</summary>
    unsafe SDL_GPUTexture* _bodyColour;

    unsafe SDL_GPUTexture* _bodyDepth;

    (int Width, int Height) _bodySize;

    /// <summary>The targets a view is drawn onto, sized to it.</summary>
    unsafe SDL_GPUTexture* _viewColour;

    unsafe SDL_GPUTexture* _viewDepth;

    (int Width, int Height) _viewSize;

    /// <summary>The opacity of a shadow's faces.</summary>
    const float ShadowAlpha = 0.5f;

    /// <summary>The opaque draws.</summary>
    readonly List<DrawItem> _opaque = [];

    /// <summary>The masked draws.</summary>
    readonly List<DrawItem> _masked = [];

    /// <summary>The blended draws, back to front.</summary>
    readonly List<DrawItem> _translucent = [];
    readonly List<SceneSprite> _glows = [];

    /// <summary>Where each object drawn this frame is: its rotation, position, model and frame.</summary>
    readonly Dictionary<SceneObjectId, (SceneMatrix Orientation, Vector3 Position, int Model, int Frame)> _placed = [];

    // Each screen's prepared draws and the targets they are composed into, keyed by the model's
    // name so a removed or replaced model frees them.
    readonly Dictionary<string, (ScreenModel Model, List<DrawItem> Opaque, List<DrawItem> Masked)> _screenItems = [];
    readonly Dictionary<string, (nint Colour, nint Depth, (int Width, int Height) Size)> _screenTargets = [];

    /// <summary>The objects that have parts in view this frame.</summary>
    readonly HashSet<SceneObjectId> _drawn = [];

    /// <summary>A shadow polygon's vertices and the fan of triangles over them.</summary>
    float[] _shadowVertices = new float[128];
    /// <summary>
    /// 42 indices are 14 triangles, the fan over the 16 corners that 128 floats hold at 8 floats
    /// each.
    /// </summary>
    int[] _shadowIndices = new int[42];

    static readonly Vector3 WaterColour = new(0.1f, 0.22f, 0.26f);

    public unsafe GpuRenderer(GpuDevice gpu, SceneAssets assets, IReadOnlyList<string> modelNames,
        IReadOnlyList<string> bspNames) {
        _gpu = gpu;
        _assets = assets;
        _modelNames = modelNames;
        _bspNames = bspNames;
        _uploads = new(gpu);
        _textures = new(gpu, _uploads);
        _arena = new(gpu, ArenaVertices, ArenaIndices);
        _poses = new(_uploads, _textures, assets, _arena);
        Canvas = new(gpu, _textures);
        TextureImage skyBand = assets.SkyBand();
        _atmosphere = new(skyBand);
        _lights = new(modelNames);
        _skyPass = new(gpu, _textures, assets, skyBand);
        // The pick target is a single texel of unsigned object numbers, read back through a
        // four-byte buffer.
        _pickColour = gpu.Texture(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_R32_UINT,
            SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_COLOR_TARGET, 1, 1, 1, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1);
        _pickDepth = gpu.Texture(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_D32_FLOAT,
            SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_DEPTH_STENCIL_TARGET, 1, 1, 1, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1);
        var pickReadInfo = new SDL_GPUTransferBufferCreateInfo {
            usage = SDL_GPUTransferBufferUsage.SDL_GPU_TRANSFERBUFFERUSAGE_DOWNLOAD,
            size = sizeof(uint),
        };
        _pickRead = SDL_CreateGPUTransferBuffer(gpu.Device, &pickReadInfo);
        _shadowPicture = assets.ShadowPicture();
    }

    /// <summary>How deep the world can be seen through fog, in its own units; zero before anything is recorded.</summary>
    public int RecordedViewDistance { get => _atmosphere.RecordedViewDistance; set => _atmosphere.RecordedViewDistance = value; }

    /// <summary>
    /// The world clock reading the sky is drawn at; null keeps the scene's own clock.
    /// </summary>
    public int? Clock { get; set; }

    /// <summary>The 2D canvas this renderer fills; between frames its text and rects go on this.</summary>
    public GpuCanvas Canvas { get; }

    /// <summary>The last frame's draw and triangle counts, for the console log.</summary>
    public (int Draws, long Triangles, int Poses) LastCounts { get; private set; }

    /// <summary>The cache's resource totals -- models, sprites, images, arena fill -- for the console log.</summary>
    public (int Models, int Sprites, long ImageBytes, float ArenaFill) Totals {
        get {
            var (models, sprites) = _poses.Counts;
            return (models, sprites, _textures.Bytes, _arena.Fill);
        }
    }

    /// <summary>The window's drawable size in device pixels, for laying out the screens' text.</summary>
    public unsafe (int Width, int Height) WindowPixels() {
        int width, height;
        SDL_GetWindowSizeInPixels(_gpu.Window, &width, &height);
        return (width, height);
    }

    /// <summary>
    /// Draws the frame and presents the window, and reads the pointed object back from the pick
    /// target (-1 for none).
    /// </summary>
    public unsafe int DrawToWindow(in SceneFrame scene, bool world, in ViewPoint display, (int X, int Y)? cursor,
        ViewPoint? pickThrough = null) {
        var commands = SDL_AcquireGPUCommandBuffer(_gpu.Device);
        Prepare(in scene, world, in display, commands);
        var window = _gpu.AcquireSwapchain(commands, out uint ww, out uint wh);
        if (window == null) {
            // Prepare has already recorded uploads into this buffer, so it is submitted even
            // without a swapchain image, and no pick is read.
            SDL_SubmitGPUCommandBuffer(commands);
            return -1;
        }
        bool pick = Passes(in scene, world, in display, commands, window, (int)ww, (int)wh, cursor, pickThrough);
        Finish(commands, pick, null);
        return pick ? ReadPick() : -1;
    }

    /// <summary>
    /// Draws the frame into a picture of the given size and downloads it, RGBA rows top to bottom.
    /// </summary>
    public unsafe byte[] DrawToPicture(in SceneFrame scene, bool world, in ViewPoint display, int width, int height,
        bool download = true) {
        // The picture and its download buffer are rebuilt only when the size changes.
        if (_pictureSize != (width, height)) {
            ReleasePicture();
            _picture = _gpu.Texture(_gpu.ColorFormat,
                SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_COLOR_TARGET | SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_SAMPLER,
                (uint)width, (uint)height, 1, SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1);
            // Four bytes a pixel: 640 × 480 needs 1,228,800 bytes.
            var info = new SDL_GPUTransferBufferCreateInfo {
                usage = SDL_GPUTransferBufferUsage.SDL_GPU_TRANSFERBUFFERUSAGE_DOWNLOAD,
                size = (uint)(width * height * 4),
            };
            _pictureRead = SDL_CreateGPUTransferBuffer(_gpu.Device, &info);
            _pictureSize = (width, height);
        }
        var commands = SDL_AcquireGPUCommandBuffer(_gpu.Device);
        Prepare(in scene, world, in display, commands);
        Passes(in scene, world, in display, commands, _picture, width, height, null, null);
        // Without download an empty array is returned, and no copy is recorded.
        byte[] picture = download ? new byte[width * height * 4] : [];
        Finish(commands, false, download ? picture : null);
        return picture;
    }

    /// <summary>The object the canvas points at, read back through the pick target on its own frame.</summary>
    public unsafe int Pick(in SceneFrame scene, int width, int height, (int X, int Y) cursor, ViewPoint? through = null) {
        var commands = SDL_AcquireGPUCommandBuffer(_gpu.Device);
        // Canvas.Begin comes before Prepare, which collects the canvas's asked models and uploads
        // the canvas.
        Canvas.Begin(width, height);
        // Without a view to pick through, the scene camera's own view is used.
        var display = through ?? ViewPoint.Of(scene.Camera);
        Prepare(in scene, world: true, in display, commands);
        DrawPick(in scene, commands, width, height, cursor, in display);
        Finish(commands, true, null);
        return ReadPick();
    }

    /// <summary>
    /// Between-frame housekeeping and uploads: releasing what the last frame left behind,
    /// collecting this frame's geometry, moving the collected vertices and the canvas up to the GPU.
    /// </summary>
    unsafe void Prepare(in SceneFrame scene, bool world, in ViewPoint display, SDL_GPUCommandBuffer* commands) {
        _textures.ReleaseGone();
        if (world || (Canvas.WantsScene && scene.ObjectCount > 0)) {
            // The level is rebuilt when the scene moves to another spoke.
            if (_level == null || _level.Spoke != scene.Spoke) {
                _level = new(_gpu, _uploads, _textures, _assets, _bspNames, in scene);
            }
            var poses = _poses.Counts.Item2;
            // Inertia is set only when the world is drawn from an eye other than the scene
            // camera's.
            bool inertia = world && display.Eye != ViewPoint.Of(scene.Camera).Eye;
            // The crown view is set before collecting, because crowns and floated sprites are
            // pulled toward its eye while they are collected.
            _crownView = display;
            Collect(in scene, inertia);
            CollectBody(in scene);
            CollectScreenModels();
            if (_poses.Counts.Item2 != poses) {
                // Collecting loaded new poses; collect again with them in place.
                Collect(in scene, inertia);
                CollectBody(in scene);
                CollectScreenModels();
            }
        } else {
            // Without a scene only the screens' models are collected, again if that loaded new poses.
            var before = _poses.Counts.Item2;
            CollectScreenModels();
            if (_poses.Counts.Item2 != before) {
                CollectScreenModels();
            }
        }

        // The canvas joins the pending uploads, and all of them are recorded into this buffer
        // ahead of any pass that reads them.
        Canvas.Upload(_uploads);
        _uploads.Flush(commands);
    }

    /// <summary>
    /// Sums two draw and triangle counts, field by field.
    /// </summary>
    static (int, long) Add((int, long) a, (int, long) b) => (a.Item1 + b.Item1, a.Item2 + b.Item2);

    /// <summary>Renders the pick target: the pointed object's index per pixel, under the frame's projection.</summary>
    unsafe void DrawPick(in SceneFrame scene, SDL_GPUCommandBuffer* commands, int width, int height, (int X, int Y) cursor,
        in ViewPoint view) {
        float aspect = (float)width / height;
        var colour = new SDL_GPUColorTargetInfo {
            texture = _pickColour,
            load_op = SDL_GPULoadOp.SDL_GPU_LOADOP_CLEAR,
            store_op = SDL_GPUStoreOp.SDL_GPU_STOREOP_STORE,
        };
        var depth = DepthTarget(_pickDepth);
        var pass = SDL_BeginGPURenderPass(commands, &colour, 1, &depth);
        var atmosphere = scene.Atmosphere;
        // The projection is cropped to the cursor's pixel, so the 1x1 pick target sees only what
        // lies under it.
        PushPass(commands, in view, view.ViewProjection(aspect) * ViewPoint.PixelCrop(cursor.X, cursor.Y, width, height), atmosphere.WavePhase);

        var (left, right, bottom, top) = ViewPoint.PixelWindow(cursor.X, cursor.Y, width, height);
        // Farthest is float.MaxValue, so whole items are never dropped for distance when picking;
        // only the pixel window narrows the cull.
        var all = new Cull(view, aspect, float.MaxValue, left, right, bottom, top);
        // Only the opaque and masked lists are drawn here; translucent draws never reach the pick
        // target.
        Submit(commands, pass, _opaque, _gpu.Pick, in all, pick: true);
        Submit(commands, pass, _masked, _gpu.Pick, in all, pick: true);

        SDL_EndGPURenderPass(pass);
        // One texel out, for the renderer to name.
        var copy = SDL_BeginGPUCopyPass(commands);
        var region = new SDL_GPUTextureRegion { texture = _pickColour, w = 1, h = 1, d = 1 };
        var info = new SDL_GPUTextureTransferInfo { transfer_buffer = _pickRead };
        SDL_DownloadFromGPUTexture(copy, &region, &info);
        SDL_EndGPUCopyPass(copy);
    }

    /// <summary>Submits the frame, lifts the picture's downloads out, and reads the picture back after the wait.</summary>
    unsafe void Finish(SDL_GPUCommandBuffer* commands, bool pick, byte[]? picture) {
        if (picture != null) {
            var copy = SDL_BeginGPUCopyPass(commands);
            var region = new SDL_GPUTextureRegion { texture = _picture, w = (uint)_pictureSize.Width, h = (uint)_pictureSize.Height, d = 1 };
            var info = new SDL_GPUTextureTransferInfo { transfer_buffer = _pictureRead };
            SDL_DownloadFromGPUTexture(copy, &region, &info);
            SDL_EndGPUCopyPass(copy);
        }

        // The downloads finish only after this wait, so the picture buffer is mapped after it.
        _gpu.SubmitAndWait(commands);
        if (picture != null) {
            var mapped = (byte*)SDL_MapGPUTransferBuffer(_gpu.Device, _pictureRead, false);
            new ReadOnlySpan<byte>(mapped, picture.Length).CopyTo(picture);
            SDL_UnmapGPUTransferBuffer(_gpu.Device, _pictureRead);
            // A BGRA target's bytes are swapped into RGBA.
            if (_gpu.ColorFormat == SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_B8G8R8A8_UNORM) {
                // This swaps bytes 0 and 2 of every pixel, so B, G, R, A becomes R, G, B, A.
                for (int index = 0; index < picture.Length; index += 4) {
                    (picture[index], picture[index + 2]) = (picture[index + 2], picture[index]);
                }
            }
        }
    }

    unsafe int ReadPick() {
        var mapped = (uint*)SDL_MapGPUTransferBuffer(_gpu.Device, _pickRead, false);
        uint value = *mapped;
        SDL_UnmapGPUTransferBuffer(_gpu.Device, _pickRead);
        // The pick texel holds the object number plus one, so a cleared texel of 0 reads back as
        // -1, and a stored 6 reads back as 5.
        return (int)value - 1;
    }

    void AddObject(in SceneObject o, bool pickable, bool show) {
        // An object attached to a part of its parent sits at that part's place on the parent's own
        // placement; the attachment falls through while the parent's model is unknown or lacks the part.
        var orientation = o.Orientation;
        var position = new Vector3(o.Position.X, o.Position.Y, o.Position.Z);
        // The parent must have been placed earlier in this frame; a parent placed later is not
        // found, and the child keeps its own position.
        if (!o.Parent.IsNone && _placed.TryGetValue(o.Parent, out var parent)) {
            var attach = _assets.AttachPoint(NameOf(parent.Model), o.AttachPoint, parent.Frame);
            if (attach != null) {
                var (at, like) = o.Fit.Within(attach.Value);
                orientation = Multiply(like, parent.Orientation);
                position = Transform(new Vector3(at.X, at.Y, at.Z), parent.Orientation) + parent.Position;
            }
        }

        _placed[o.Id] = (orientation, position, o.ModelId, o.Frame);
        // A hidden object stays tracked so a visible one can refer to it, but is not drawn.
        bool visible = o.Visible || show;
        // An out-of-range model id, negative ones included, draws nothing but stays placed for its
        // children.
        if (!visible || o.ModelId < 0 || o.ModelId >= _modelNames.Count) {
            return;
        }

        // An invisible object shown anyway is not pickable.
        pickable &= o.Visible;
        // The lighting level maps to brightness: level 0 gives 1/32 and level 31 gives 1.0.
        float brightness = (ModelLevel(in o) + 1) / 32f;
        // Translucency counts in eighths: 2 leaves alpha 0.75, and 8 leaves 0.
        float alpha = o.Translucency > 0 ? 1 - o.Translucency / 8f : 1;

        int pick = pickable ? ScenePick.Object(o.Id) : -1;
        float radius = 0;
        foreach (var part in _poses.Pose(_modelNames[o.ModelId], o.Frame, o.TexturePhases, o.HiddenGroups)) {
            Add(_arena.Mesh, part, orientation, position, brightness, alpha, pick,
                unlit: o.Kind == SceneObjectKind.Creature, pickable);
            // Only each part's X and Z offset counts, so the radius is a horizontal reach.
            radius = MathF.Max(radius, new Vector2(part.Centre.X, part.Centre.Z).Length() + part.Radius);
        }

        AddApart(in o, orientation, position, brightness, pick, pickable);
        // An object whose parts have no extent is not counted as drawn.
        if (radius > 0 && !_collectingBody) {
            _drawn.Add(o.Id);
        }
    }

    /// <summary>
    /// Queues one part at a placement: into the body's own lists while a body collects, else by its
    /// style into the blended, masked or opaque draws.
    /// </summary>
    void Add(GpuMesh mesh, GpuPart part, SceneMatrix r, Vector3 o, float brightness, float alpha, int pick, bool unlit,
        bool pickable, float? shading = null) {
        var centre = Transform(part.Centre, r) + o;
        // The longest basis row bounds the scale, so the radius still covers the part when its
        // axes are scaled unevenly; rows of lengths 2, 1, 1 double the radius.
        float scale = MathF.Max(new Vector3(r.M11, r.M12, r.M13).Length(),
            MathF.Max(new Vector3(r.M21, r.M22, r.M23).Length(), new Vector3(r.M31, r.M32, r.M33).Length()));
        // The matrix's columns become the GPU rows, so each row dotted with (v, 1) gives the same
        // point as Transform(v, r) + o.
        var row0 = new Vector4(r.M11, r.M21, r.M31, o.X);
        var row1 = new Vector4(r.M12, r.M22, r.M32, o.Y);
        var row2 = new Vector4(r.M13, r.M23, r.M33, o.Z);
        // A body's items take brightness 1, full alpha and no pick; its blended and masked parts
        // both go into the masked list.
        if (_collectingBody) {
            var bodyItem = new DrawItem(mesh, part, row0, row1, row2, 1, 1, -1, centre, part.Radius * scale, unlit, false);
            (((int)part.Style & (MaskedStyle | BlendedStyle)) != 0 ? _bodyMasked : _bodyOpaque).Add(bodyItem);
            return;
        }

        // Whole marks arena-mesh items, the only ones the cull also drops by distance from the
        // eye.
        var item = new DrawItem(mesh, part, row0, row1, row2, brightness, alpha, pick, centre, part.Radius * scale,
            unlit, pickable) { Whole = mesh == _arena.Mesh };
        if (shading is { } extra) {
            item = item with { Shading = extra };
        }
        bool blended = ((int)part.Style & BlendedStyle) != 0;
        // Any alpha below 1 sends the item to the translucent list, even for an opaque or masked
        // part.
        if (blended || alpha < 1) {
            // Blended model parts are halved: alpha 1 becomes 0.5, 0.75 becomes 0.375; sprites,
            // which pass a shading, keep their alpha.
            _translucent.Add(item with { Alpha = blended && shading == null ? alpha * 0.5f : alpha });
            return;
        }
        if (((int)part.Style & MaskedStyle) != 0) {
            _masked.Add(item);
            return;
        }
        _opaque.Add(item);
    }

    unsafe void EnsureViewTargets(int width, int height) {
        if (_viewSize == (width, height)) {
            return;
        }
        ReleaseViewTargets();
        if (_gpu.Samples != SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1) {
            _viewColour = _gpu.Texture(_gpu.ColorFormat, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_COLOR_TARGET,
                (uint)width, (uint)height, 1, _gpu.Samples);
        }
        _viewDepth = _gpu.Texture(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_D32_FLOAT,
            SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_DEPTH_STENCIL_TARGET, (uint)width, (uint)height, 1, _gpu.Samples);
        _viewSize = (width, height);
    }

    unsafe void ReleaseViewTargets() {
        if (_viewColour != null) {
            SDL_ReleaseGPUTexture(_gpu.Device, _viewColour);
            _viewColour = null;
        }
        if (_viewDepth != null) {
            SDL_ReleaseGPUTexture(_gpu.Device, _viewDepth);
            _viewDepth = null;
        }
        _viewSize = (0, 0);
    }

    unsafe void EnsureBodyTargets(int width, int height) {
        if (_bodySize == (width, height)) {
            return;
        }
        ReleaseBodyTargets();
        ReleaseViewTargets();
        if (_gpu.Samples != SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1) {
            _bodyColour = _gpu.Texture(_gpu.ColorFormat, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_COLOR_TARGET,
                (uint)width, (uint)height, 1, _gpu.Samples);
        }
        _bodyDepth = _gpu.Texture(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_D32_FLOAT,
            SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_DEPTH_STENCIL_TARGET, (uint)width, (uint)height, 1, _gpu.Samples);
        _bodySize = (width, height);
    }

    unsafe void ReleaseBodyTargets() {
        if (_bodyColour != null) {
            SDL_ReleaseGPUTexture(_gpu.Device, _bodyColour);
            _bodyColour = null;
        }
        if (_bodyDepth != null) {
            SDL_ReleaseGPUTexture(_gpu.Device, _bodyDepth);
            _bodyDepth = null;
        }
        _bodySize = (0, 0);
    }

    /// <summary>Draws the items the cull keeps with one pipeline, and counts the draws and triangles.</summary>
    unsafe (int Draws, long Triangles) Submit(SDL_GPUCommandBuffer* commands, SDL_GPURenderPass* pass, List<DrawItem> items,
        SDL_GPUGraphicsPipeline* pipeline, in Cull cull, bool pick) {
        SDL_BindGPUGraphicsPipeline(pass, pipeline);
        nint boundVertices = 0;
        nint boundTexture = 0;
        nint boundLightmap = 0;
        int draws = 0;
        long triangles = 0;
        // The coverage flag is 1 only for the masked pipeline on a target with more than one
        // sample.
        float coverage = (nint)pipeline == (nint)_gpu.Masked && _gpu.SampleNumber > 1 ? 1 : 0;
        SDL_GPUTextureSamplerBinding* samplers = stackalloc SDL_GPUTextureSamplerBinding[2];
        foreach (var item in items) {
            // When picking, unpickable items are skipped before the cull is asked.
            if ((pick && !item.Pickable) || !cull.Keeps(in item)) {
                continue;
            }
            var part = item.Part;
            // Buffers are rebound only when the vertex buffer changes; the index buffer is assumed
            // to change along with it.
            if (boundVertices != item.Mesh.Vertices) {
                var vertices = new SDL_GPUBufferBinding { buffer = (SDL_GPUBuffer*)item.Mesh.Vertices };
                var indices = new SDL_GPUBufferBinding { buffer = (SDL_GPUBuffer*)item.Mesh.Indices };
                SDL_BindGPUVertexBuffers(pass, 0, &vertices, 1);
                SDL_BindGPUIndexBuffer(pass, &indices, SDL_GPUIndexElementSize.SDL_GPU_INDEXELEMENTSIZE_32BIT);
                boundVertices = item.Mesh.Vertices;
            }
            if (boundTexture != part.Texture || boundLightmap != part.Lightmap) {
                samplers[0] = new SDL_GPUTextureSamplerBinding { texture = (SDL_GPUTexture*)part.Texture, sampler = _gpu.Repeat };
                samplers[1] = new SDL_GPUTextureSamplerBinding { texture = (SDL_GPUTexture*)part.Lightmap, sampler = _gpu.Clamp };
                // Picking binds only the texture sampler and leaves out the lightmap.
                SDL_BindGPUFragmentSamplers(pass, 0, samplers, pick ? 1u : 2u);
                boundTexture = part.Texture;
                boundLightmap = part.Lightmap;
            }
            var placement = new PlacementUniforms(item.Row0, item.Row1, item.Row2,
                new Vector4(item.Brightness, (int)part.Facing, item.Whole ? 1 : 0, 0));
            SDL_PushGPUVertexUniformData(commands, 1, (nint)(&placement), (uint)sizeof(PlacementUniforms));
            // The pick is written plus one, so an item with pick -1 writes 0, the same value the
            // cleared pick target holds.
            var surface = new SurfaceUniforms(
                new Vector4(((int)part.Style & MaskedStyle) != 0 ? 1 : 0, item.Alpha, item.Shading, coverage),
                (uint)(item.Pick + 1));
            SDL_PushGPUFragmentUniformData(commands, 1, (nint)(&surface), (uint)sizeof(SurfaceUniforms));
            SDL_DrawGPUIndexedPrimitives(pass, part.IndexCount, 1, part.FirstIndex, part.VertexOffset, 0);
            draws++;
            // Triangles are counted as IndexCount / 3.
            triangles += part.IndexCount / 3;
        }
        return (draws, triangles);
    }

    /// <summary>Draws every part of the water mesh with the water pipeline.</summary>
    unsafe (int Draws, long Triangles) DrawWater(SDL_GPUCommandBuffer* commands, SDL_GPURenderPass* pass, GpuMesh water) {
        SDL_BindGPUGraphicsPipeline(pass, _gpu.Water);
        var vertices = new SDL_GPUBufferBinding { buffer = (SDL_GPUBuffer*)water.Vertices };
        var indices = new SDL_GPUBufferBinding { buffer = (SDL_GPUBuffer*)water.Indices };
        SDL_BindGPUVertexBuffers(pass, 0, &vertices, 1);
        SDL_BindGPUIndexBuffer(pass, &indices, SDL_GPUIndexElementSize.SDL_GPU_INDEXELEMENTSIZE_32BIT);
        long triangles = 0;
        foreach (var part in water.Parts) {
            SDL_DrawGPUIndexedPrimitives(pass, part.IndexCount, 1, part.FirstIndex, part.VertexOffset, 0);
            triangles += part.IndexCount / 3;
        }
        return (water.Parts.Length, triangles);
    }

    static unsafe void PushPass(SDL_GPUCommandBuffer* commands, in ViewPoint view, Matrix4x4 viewProjection, int wavePhase) {
        var uniforms = new PassUniforms(viewProjection, new Vector4(view.Eye, wavePhase),
            new Vector4(view.SpriteRight, 0), new Vector4(view.SpriteUp, 0));
        SDL_PushGPUVertexUniformData(commands, 0, (nint)(&uniforms), (uint)sizeof(PassUniforms));
    }

    /// <summary>
    /// Depth clears to 0, and each pipeline's depth compare has to agree with that value; depth is
    /// not kept once the pass ends.
    /// </summary>
    static unsafe SDL_GPUDepthStencilTargetInfo DepthTarget(SDL_GPUTexture* texture) => new() {
        texture = texture,
        clear_depth = 0,
        load_op = SDL_GPULoadOp.SDL_GPU_LOADOP_CLEAR,
        store_op = SDL_GPUStoreOp.SDL_GPU_STOREOP_DONT_CARE,
        stencil_load_op = SDL_GPULoadOp.SDL_GPU_LOADOP_DONT_CARE,
        stencil_store_op = SDL_GPUStoreOp.SDL_GPU_STOREOP_DONT_CARE,
    };

    unsafe void ReleasePicture() {
        if (_picture != null) {
            SDL_ReleaseGPUTexture(_gpu.Device, _picture);
            SDL_ReleaseGPUTransferBuffer(_gpu.Device, _pictureRead);
            _picture = null;
            _pictureRead = null;
        }
        _pictureSize = (0, 0);
    }

    public unsafe void Dispose() {
        ReleaseBodyTargets();
        foreach (var name in _screenTargets.Keys.ToList()) {
            ReleaseScreenTarget(name);
        }
        // Waits for the device to go idle before the main, picture and pick targets are released.
        SDL_WaitForGPUIdle(_gpu.Device);
        ReleaseTargets();
        ReleasePicture();
        SDL_ReleaseGPUTexture(_gpu.Device, _pickColour);
        SDL_ReleaseGPUTexture(_gpu.Device, _pickDepth);
        SDL_ReleaseGPUTransferBuffer(_gpu.Device, _pickRead);
        Canvas.Dispose();
        _arena.Dispose();
        _textures.Dispose();
    }

    /// <summary>Gathers the scene's glowing sprites and queues them facing the camera.</summary>
    void AddGlows(in SceneFrame scene) {
        var view = ViewPoint.Of(scene.Camera);
        _glows.Clear();
        _assets.GlowSprites(scene, _modelNames, _bspNames, view.Eye, view.Forward, _glows);
        foreach (var sprite in _glows) {
            // Glows face the scene camera, not a display view, and their width and height scale
            // its right and up axes.
            var rows = SpriteCard.Rows(view.Right * sprite.Width, view.Up * sprite.Height, view.Forward);
            foreach (var part in _poses.FlatSprite(sprite)) {
                AddSprite(in sprite, part, rows, new Vector3(sprite.Position.X, sprite.Position.Y, sprite.Position.Z), 1);
            }
        }
    }

    /// <summary>Prepares the draws of every model the canvas asks for, with the items hung on it.</summary>
    void CollectScreenModels() {
        // This is rebuilt in full on each call, so a model the canvas no longer asks for drops
        // out.
        _screenItems.Clear();
        foreach (var (name, model) in Canvas.AskedModels) {
            var opaque = new List<DrawItem>();
            var masked = new List<DrawItem>();
            var orientation = model.Orientation;
            var position = new Vector3(model.Position.X, model.Position.Y, model.Position.Z);
            ScreenParts(_poses.Pose(model.Model, model.Frame, 0, model.HiddenGroups), orientation, position,
                model.Brightness, opaque, masked);
            foreach (var hung in model.Hung) {
                var attach = _assets.AttachPoint(model.Model, hung.Place, model.Frame);
                // A hung model whose place the screen model lacks is skipped.
                if (attach == null) {
                    continue;
                }
                var (at, like) = hung.Fit.Within(attach.Value);
                // Hung models are posed at frame 0, with no texture phases or hidden groups.
                ScreenParts(_poses.Pose(hung.Model, 0, 0, 0), Multiply(like, orientation),
                    Transform(new Vector3(at.X, at.Y, at.Z), orientation) + position, model.Brightness, opaque, masked);
            }
            _screenItems[name] = (model, opaque, masked);
        }
    }

    void ScreenParts(GpuPart[] parts, SceneMatrix r, Vector3 o, float brightness, List<DrawItem> opaque,
        List<DrawItem> masked) {
        foreach (var part in parts) {
            float scale = MathF.Max(new Vector3(r.M11, r.M12, r.M13).Length(),
                MathF.Max(new Vector3(r.M21, r.M22, r.M23).Length(), new Vector3(r.M31, r.M32, r.M33).Length()));
            // Screen items are never pickable: pick -1, full alpha, lit.
            var item = new DrawItem(_arena.Mesh, part, new Vector4(r.M11, r.M21, r.M31, o.X),
                new Vector4(r.M12, r.M22, r.M32, o.Y), new Vector4(r.M13, r.M23, r.M33, o.Z), brightness, 1, -1,
                Transform(part.Centre, r) + o, part.Radius * scale, false, false);
            (((int)part.Style & (MaskedStyle | BlendedStyle)) != 0 ? masked : opaque).Add(item);
        }
    }

    /// <summary>Clears a target to transparent black in a pass of its own.</summary>
    unsafe (int Draws, long Triangles) Cleared(SDL_GPUCommandBuffer* commands, SDL_GPUTexture* target) {
        var colour = new SDL_GPUColorTargetInfo {
            texture = target,
            clear_color = new SDL_FColor { r = 0, g = 0, b = 0, a = 0 },
            load_op = SDL_GPULoadOp.SDL_GPU_LOADOP_CLEAR,
            store_op = SDL_GPUStoreOp.SDL_GPU_STOREOP_STORE,
        };
        SDL_EndGPURenderPass(SDL_BeginGPURenderPass(commands, &colour, 1, null));
        // The clear is counted as one draw with no triangles.
        return (1, 0);
    }

    /// <summary>The colour and depth targets a screen's model renders onto, made anew when its size changes.</summary>
    unsafe (nint Colour, nint Depth) ScreenTargets(string name, int width, int height) {
        if (_screenTargets.TryGetValue(name, out var held) && held.Size == (width, height)) {
            return (held.Colour, held.Depth);
        }
        ReleaseScreenTarget(name);
        // A single-sampled screen gets no colour texture of its own; the null is stored as 0, and
        // ReleaseScreenTarget skips it.
        SDL_GPUTexture* colour = null;
        if (_gpu.Samples != SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1) {
            colour = _gpu.Texture(_gpu.ColorFormat, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_COLOR_TARGET,
                (uint)width, (uint)height, 1, _gpu.Samples);
        }
        var depth = _gpu.Texture(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_D32_FLOAT,
            SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_DEPTH_STENCIL_TARGET, (uint)width, (uint)height, 1, _gpu.Samples);
        _screenTargets[name] = ((nint)colour, (nint)depth, (width, height));
        return ((nint)colour, (nint)depth);
    }

    unsafe void ReleaseScreenTarget(string name) {
        if (!_screenTargets.Remove(name, out var held)) {
            return;
        }
        if (held.Colour != 0) {
            SDL_ReleaseGPUTexture(_gpu.Device, (SDL_GPUTexture*)held.Colour);
        }
        SDL_ReleaseGPUTexture(_gpu.Device, (SDL_GPUTexture*)held.Depth);
    }

    /// <summary>
    /// The unsigned comparison turns away negative ids as well as ids past the end.
    /// </summary>
    string NameOf(int id) => (uint)id >= (uint)_modelNames.Count ? "" : _modelNames[id];

    /// <summary>A shadow polygon as vertices and the fan of triangles over them.</summary>
    (ReadOnlyMemory<float> Vertices, ReadOnlyMemory<int> Indices) Fan(ReadOnlySpan<SceneShadowVertex> polygon) {
        // Growth covers both arrays: 8 floats a corner, and 3 indices a corner, more than the 3 ×
        // (n − 2) a fan needs.
        if (_shadowVertices.Length < polygon.Length * 8) {
            _shadowVertices = new float[polygon.Length * 8];
            _shadowIndices = new int[3 * polygon.Length];
        }
        for (int corner = 0; corner < polygon.Length; corner++) {
            var vertex = polygon[corner];
            // Each vertex is 8 floats: position, texture U and V, then three fixed values.
            int at = corner * 8;
            _shadowVertices[at] = vertex.Position.X;
            _shadowVertices[at + 1] = vertex.Position.Y;
            _shadowVertices[at + 2] = vertex.Position.Z;
            _shadowVertices[at + 3] = vertex.U;
            _shadowVertices[at + 4] = vertex.V;
            _shadowVertices[at + 5] = 1;
            _shadowVertices[at + 6] = 0;
            _shadowVertices[at + 7] = 0;
        }
        // This is a fan from corner 0: a pentagon gives (0,1,2), (0,2,3), (0,3,4), which is 3 × (5
        // − 2) = 9 indices.
        for (int corner = 1; corner < polygon.Length - 1; corner++) {
            int at = 3 * (corner - 1);
            _shadowIndices[at] = 0;
            _shadowIndices[at + 1] = corner;
            _shadowIndices[at + 2] = corner + 1;
        }
        // Fewer than two corners make the index length negative and AsMemory throws; two corners
        // give an empty fan.
        return (_shadowVertices.AsMemory(0, polygon.Length * 8), _shadowIndices.AsMemory(0, 3 * (polygon.Length - 2)));
    }

    unsafe (int Draws, long Triangles) SubmitBlended(SDL_GPUCommandBuffer* commands, SDL_GPURenderPass* pass, in Cull all) =>
        Submit(commands, pass, _translucent, _gpu.Translucent, in all, pick: false);

    /// <summary>Queues a sprite's part, unlit, with the extra brightness its blend takes.</summary>
    void AddSprite(in SceneSprite sprite, GpuPart part, SceneMatrix r, Vector3 o, float alpha) =>
        Add(_arena.Mesh, part, r, o, 1, alpha, -1, unlit: true, pickable: false, shading: SpriteCard.Shading(sprite.Blend));

    unsafe void EnsureTargets(int width, int height) {
        if (_targetSize == (width, height)) {
            return;
        }
        ReleaseTargets();
        var samples = _gpu.Samples;
        // A colour target is made only for multisampling; single-sampled frames leave _colour
        // null.
        if (samples != SDL_GPUSampleCount.SDL_GPU_SAMPLECOUNT_1) {
            _colour = _gpu.Texture(_gpu.ColorFormat, SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_COLOR_TARGET,
                (uint)width, (uint)height, 1, samples);
        }
        _depth = _gpu.Texture(SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_D32_FLOAT,
            SDL_GPUTextureUsageFlags.SDL_GPU_TEXTUREUSAGE_DEPTH_STENCIL_TARGET, (uint)width, (uint)height, 1, samples);
        _targetSize = (width, height);
    }

    unsafe void ReleaseTargets() {
        if (_colour != null) {
            SDL_ReleaseGPUTexture(_gpu.Device, _colour);
            _colour = null;
        }
        if (_depth != null) {
            SDL_ReleaseGPUTexture(_gpu.Device, _depth);
            _depth = null;
        }
        _targetSize = (0, 0);
    }

    /// <summary>
    /// Row vector times matrix: the result's X sums M11, M21 and M31, so SpriteCard.Rows(x, y, z) maps the
    /// unit X axis to x.
    /// </summary>
    static Vector3 Transform(Vector3 v, SceneMatrix m)
        => new(
            v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
            v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
            v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);

    /// <summary>
    /// Returns a × b: a point transformed by the result takes a's rotation first, then b's, as an
    /// attachment takes its own fit before its parent's orientation.
    /// </summary>
    static SceneMatrix Multiply(SceneMatrix a, SceneMatrix b) {
        var row0 = Transform(new(a.M11, a.M12, a.M13), b);
        var row1 = Transform(new(a.M21, a.M22, a.M23), b);
        var row2 = Transform(new(a.M31, a.M32, a.M33), b);
        return new(row0.X, row0.Y, row0.Z, row1.X, row1.Y, row1.Z, row2.X, row2.Y, row2.Z);
    }

    /// <summary>
    /// Shading defaults to 1 for unlit items and 0 for lit ones; a sprite's shading replaces it.
    /// </summary>
    readonly record struct DrawItem(GpuMesh Mesh, GpuPart Part, Vector4 Row0, Vector4 Row1, Vector4 Row2,
        float Brightness, float Alpha, int Pick, Vector3 Centre, float Radius, bool Unlit, bool Pickable)
    {
        /// <summary>The lit fragments' extra brightness.</summary>
        public float Shading { get; init; } = Unlit ? 1 : 0;

        /// <summary>Kept only within the cull's farthest distance of the eye.</summary>
        public bool Whole { get; init; }

        /// <summary>The model-to-world placement's translation.</summary>
        public Vector3 Place => new(Row0.W, Row1.W, Row2.W);
    }

    /// <summary>A frame's sight lines: what lies far off or out of view is culled.</summary>
    readonly record struct Cull(ViewPoint View, float Aspect, float Farthest, float Left, float Right, float Bottom, float Top)
    {
        /// <summary>Whether a bounding sphere is in view.</summary>
        public bool Sees(Vector3 centre, float radius)
            => View.Sees(centre, radius, Aspect, Farthest, Left, Right, Bottom, Top);

        /// <summary>Whether the item is worth drawing: in view, and -- for the whole ones -- near enough.</summary>
        public bool Keeps(in DrawItem item) => Sees(item.Centre, item.Radius) && (!item.Whole || Vector3.Distance(item.Place, View.Eye) <= Farthest);
    }

    unsafe void DrawSky(SDL_GPUCommandBuffer* commands, SDL_GPURenderPass* pass, in ViewPoint view, float aspect,
        in Atmosphere.Look look, in SceneFrame scene) =>
        _skyPass.Draw(commands, pass, in view, aspect, in look, in scene, Clock ?? scene.Atmosphere.WorldClock, Gamma);

    /// <summary>
    /// With no far distance in the look, its Farthest is used as it stands.
    /// </summary>
    static float Reach(in Atmosphere.Look look, in ViewPoint view, float aspect) =>
        look.Far > 0 ? view.Reach(look.Far, aspect) : look.Farthest;

    static int ModelLevel(in SceneObject o) =>
        SpriteLight.Level(o.Light, o.PointLight, o.FullyLit, 0, 0, 0, perPixel: true);

    void AddApart(in SceneObject o, SceneMatrix rotation, Vector3 offset, float brightness, int pick, bool pickable) {
        AddCrown(in o, rotation, offset, brightness);
        AddFloated(in o, rotation, offset, brightness, pick, pickable);
    }

    /// <summary>
    /// An object's floated sprite, pulled from the object's own place toward the eye, drawn with
    /// the object's brightness and pick.
    /// </summary>
    void AddFloated(in SceneObject o, SceneMatrix rotation, Vector3 offset, float brightness, int pick, bool pickable) {
        // Floated sprites belong only to the world's collection, never to a body's.
        if (_collectingBody) {
            return;
        }
        if (_assets.FloatedSprite(NameOf(o.ModelId), o.Frame, o.TexturePhases, o.HiddenGroups) is not { } sprite) {
            return;
        }

        // The sprite point is placed by the object's rotation and position, then pulled toward the
        // crown view's eye; its parts take an identity rotation.
        var flat = FloatSprite.Pulled(Transform(new Vector3(sprite.X, sprite.Y, sprite.Z), rotation) + offset,
            offset, _crownView.Eye);
        foreach (var part in _poses.Floated(NameOf(o.ModelId), o.Frame, o.TexturePhases, o.HiddenGroups)) {
            Add(_arena.Mesh, part, new SceneMatrix(1, 0, 0, 0, 1, 0, 0, 0, 1), flat, brightness, 1,
                pick, unlit: false, pickable);
        }
    }

    void AddCrown(in SceneObject o, SceneMatrix rotation, Vector3 offset, float brightness) {
        // There is no crown for an object with a light level of 0 or more, or while a body
        // collects.
        if (o.Light >= 0 || _collectingBody || _assets.TreeCrown(NameOf(o.ModelId), o.Frame, o.TexturePhases)
                is not { } crown) {
            return;
        }

        var at = TreeCrown.Pulled(Transform(new Vector3(crown.X, crown.Y, crown.Z), rotation) + offset,
            _crownView.Eye);
        // The crown is skipped when TreeCrown.Shown rejects its pulled place from the crown view's
        // eye.
        if (!TreeCrown.Shown(at, _crownView.Eye)) {
            return;
        }
        foreach (var part in _poses.Crown(NameOf(o.ModelId), o.Frame, o.TexturePhases)) {
            Add(_arena.Mesh, part, new SceneMatrix(1, 0, 0, 0, 1, 0, 0, 0, 1), at, brightness,
                alpha: 1, pick: -1, unlit: false, pickable: false);
        }
    }
}
