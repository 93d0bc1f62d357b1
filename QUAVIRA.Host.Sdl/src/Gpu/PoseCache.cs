using System;
using System.Collections.Generic;
using System.Numerics;
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using SDL;

using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl.Gpu;

/// <summary>
/// Caches the Gpu form of every pose the world draws — each model, each frame, each set of part phases.
///
/// Every input of a pose's build is fixed by the pose itself, so each pose is built once, laid out in the pose arena
/// and drawn from there until the arena has to be reset to make room for a new one.
/// </summary>
internal sealed class PoseCache(GpuUploads uploads, GpuTextures textures, SceneAssets assets, GpuArena arena)
{
    /// <summary>
    /// Sprite entries reuse this key shape: their kind, item and size go into the model string, and
    /// any unused fields are zero.
    /// </summary>
    private readonly Dictionary<(string Model, int Frame, ulong Phases, uint Hidden), GpuPart[]> _poses = [];

    // Corners of one square, wound as two triangles; the corners themselves are rewritten for every patch rather than
    // allocated.
    private readonly int[] _square = [0, 1, 2, 0, 2, 3];
    /// <summary>
    /// Holds four corners of eight floats each, in the order Corner writes them: position, u, v, a
    /// constant 1, then the right and up offsets.
    /// </summary>
    private readonly float[] _corners = new float[4 * 8];

    /// <summary>
    /// Poses built so far, and how often the pose arena was reset to make room for one.
    /// </summary>
    public (int Poses, int Resets) Counts { get; private set; }

    /// <summary>A model posed at a frame, with the phases of its rotating parts and its hidden parts.</summary>
    public GpuPart[] Pose(string model, int frame, ulong phases = 0, uint hidden = 0)
        => Cached((model, frame, phases, hidden), () => Build(model, frame, phases, hidden));

    /// <summary>An effect sprite under its own picture; nothing is drawn when it has none.</summary>
    public unsafe GpuPart[] Sprite(SceneSprite sprite)
        => Cached(($"sprite {sprite.Item} {sprite.Width} {sprite.Height}", sprite.Frame, 0ul, 0u),
            () => assets.EffectSprite(sprite) is { } picture
                ? SpriteBuilder(sprite, (nint)textures.Of(picture))
                : new MeshBuilder());

    /// <summary>An effect sprite under a picture supplied by the caller, which may change while the pose does
    /// not.</summary>
    public unsafe GpuPart[] Sprite(SceneSprite sprite, nint texture)
        => Cached(($"changing sprite {sprite.Item} {sprite.Width} {sprite.Height} {texture}", 0, 0ul, 0u),
            () => SpriteBuilder(sprite, texture));

    /// <summary>A sprite drawn as a flat, double-sided square.</summary>
    public unsafe GpuPart[] FlatSprite(SceneSprite sprite)
        => Cached(($"flat sprite {sprite.Item} {sprite.Blend == SceneSpriteBlend.Opaque}", sprite.Frame, 0ul, 0u), () =>
        {
            MeshBuilder builder = new();
            if (assets.EffectSprite(sprite) is { } picture)
            {
                MeshStyle style = sprite.Blend == SceneSpriteBlend.Opaque ? MeshStyle.Alpha : MeshStyle.UnlitBlend;

                // The shape is carried by the position, ±0.5 on x and y, with zero offsets, so the
                // sprite's size plays no part in this cache key.
                Corner(0, -0.5f, 0.5f, 0, 0, 0, 0, 0);
                Corner(1, 0.5f, 0.5f, 0, 0, 0, 1, 0);
                Corner(2, 0.5f, -0.5f, 0, 0, 0, 1, 1);
                Corner(3, -0.5f, -0.5f, 0, 0, 0, 0, 1);

                builder.Add(_corners, _square, (nint)textures.Of(picture), (nint)textures.White, style, Facing.Both);
            }

            return builder;
        });

    /// <summary>The crown of a tree model at a frame and set of part phases.</summary>
    public GpuPart[] Crown(string model, int frame, ulong phases) => Cached(("crown " + model, frame, phases, 0u),
        () => SquareBuilder(assets.TreeCrown(model, frame, phases)));

    /// <summary>A model's floated sprite (<see cref="SceneAssets.FloatedSprite"/>).</summary>
    public GpuPart[] Floated(string model, int frame, ulong phases, uint hidden) => Cached(
        ("floated " + model, frame, phases, hidden),
        () => SquareBuilder(assets.FloatedSprite(model, frame, phases, hidden)));

    /// <summary>A single square sprite about the origin, facing the camera or upright as the sprite asks.</summary>
    private unsafe MeshBuilder SquareBuilder(MeshSprite? sprite)
    {
        MeshBuilder builder = new();
        // With no sprite the builder stays empty, and Cached stores that as an empty array without
        // touching the arena.
        if (sprite is { } draw)
        {
            float width = draw.Width / 2f, height = draw.Height / 2f;

            // The position stays at the origin and the halved size goes into the offsets, so a 64
            // by 32 sprite spans ±32 right and ±16 up.
            Corner(0, 0, 0, 0, -width, height, 0, 0);
            Corner(1, 0, 0, 0, width, height, 1, 0);
            Corner(2, 0, 0, 0, width, -height, 1, 1);
            Corner(3, 0, 0, 0, -width, -height, 0, 1);

            builder.Add(_corners, _square, (nint)textures.Of(draw.Texture), (nint)textures.White,
                MeshStyle.Alpha, FacingOf(draw));
        }

        return builder;
    }

    private static Facing FacingOf(MeshSprite sprite) => sprite.YLocked ? Facing.Upright : Facing.Camera;

    /// <summary>A polygon drawn in place under one picture, double-sided. Built anew on every call.</summary>
    public unsafe GpuPart[] Polygon((ReadOnlyMemory<float> Corners, ReadOnlyMemory<int> Indices) polygon,
        TextureImage picture)
    {
        MeshBuilder builder = new();
        builder.Add(polygon.Corners.Span, polygon.Indices.Span, (nint)textures.Of(picture), (nint)textures.White,
            MeshStyle.UnlitBlend, Facing.Both, (int)ColourSpace.Legacy);
        // Polygons are not cached. Each call takes fresh arena space, and a full arena triggers a
        // reset that evicts every cached pose.
        return builder.BuildInto(arena, uploads) ?? Again(builder);
    }

    private unsafe GpuPart[] Cached((string Model, int Frame, ulong Phases, uint Hidden) key, Func<MeshBuilder> make)
    {
        if (!_poses.TryGetValue(key, out GpuPart[]? parts))
        {
            MeshBuilder builder = make();
            // An empty builder is stored as an empty array and takes no arena space. A null from
            // BuildInto means the arena is full.
            parts = builder.IsEmpty ? [] : builder.BuildInto(arena, uploads) ?? Again(builder);
            // This runs after Again may have cleared the dictionary, so the new pose can be the
            // first entry in a fresh arena.
            _poses[key] = parts;
            // Every build is counted, empty ones included, and the count keeps growing across
            // resets.
            Counts = (Counts.Poses + 1, Counts.Resets);
        }

        return parts;
    }

    private unsafe MeshBuilder SpriteBuilder(SceneSprite sprite, nint texture)
    {
        // The texture is baked into the mesh here, so the changing-sprite key includes it.
        MeshBuilder builder = new();
        MeshStyle style = sprite.Blend == SceneSpriteBlend.Opaque ? MeshStyle.Alpha : MeshStyle.UnlitBlend;

        Corner(0, 0, 0, 0, -sprite.Width / 2f, sprite.Height / 2f, 0, 0);
        Corner(1, 0, 0, 0, sprite.Width / 2f, sprite.Height / 2f, 1, 0);
        Corner(2, 0, 0, 0, sprite.Width / 2f, -sprite.Height / 2f, 1, 1);
        Corner(3, 0, 0, 0, -sprite.Width / 2f, -sprite.Height / 2f, 0, 1);

        builder.Add(_corners, _square, texture, (nint)textures.White, style, Facing.Camera);
        return builder;
    }

    private GpuPart[] Again(MeshBuilder builder)
    {
        // Every cached part lives in the arena about to be reset, so all entries go first and none
        // is left pointing at reused space.
        _poses.Clear();
        arena.Reset();
        Counts = (Counts.Poses, Counts.Resets + 1);
        // If the build fails again on an empty arena, the pose can never fit.
        return builder.BuildInto(arena, uploads) ?? throw new InvalidOperationException("a pose larger than the whole pose arena");
    }

    private unsafe MeshBuilder Build(string model, int frame, ulong phases, uint hidden)
    {
        MeshBuilder builder = new();
        foreach (MeshBatch patch in assets.PosedModel(model, frame, phases, hidden, false))
            builder.Add(patch.Vertices, patch.Indices, (nint)textures.Of(patch.Texture), (nint)textures.White, patch.Style,
                Facing.Both);

        foreach (MeshSprite sprite in assets.PosedSprites(model, frame, phases, hidden, true))
        {
            float width = sprite.Width / 2f, height = sprite.Height / 2f;
            Corner(0, sprite, -width, height, 0, 0);
            Corner(1, sprite, width, height, 1, 0);
            Corner(2, sprite, width, -height, 1, 1);
            Corner(3, sprite, -width, -height, 0, 1);

            // _corners is overwritten by the next sprite, so each Add follows straight after its
            // own four Corner calls.
            builder.Add(_corners, _square, (nint)textures.Of(sprite.Texture), (nint)textures.White,
                MeshStyle.Alpha, sprite.YLocked ? Facing.Upright : Facing.Camera);
        }

        return builder;
    }

    private void Corner(int k, MeshSprite sprite, float right, float up, float u, float v)
        => Corner(k, sprite.X, sprite.Y, sprite.Z, right, up, u, v);

    private void Corner(int k, float x, float y, float z, float right, float up,
        float u, float v)
    {
        // Eight floats per corner matches the size of _corners, so k runs 0..3.
        int at = k * 8;
        _corners[at] = x;
        _corners[at + 1] = y;
        _corners[at + 2] = z;
        _corners[at + 3] = u;
        _corners[at + 4] = v;
        _corners[at + 5] = 1;
        _corners[at + 6] = right;
        _corners[at + 7] = up;
    }
}
