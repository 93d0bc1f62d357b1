using System;
using System.Collections.Generic;
using System.Numerics;
using SDL;
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl.Gpu;

/// <summary>
/// The sky behind the level — the band, the drop of trees on the spokes that have one, the sun and the moon placed
/// by the scene's clock, and the star field — drawn as one full-screen triangle.
/// </summary>
internal sealed class SkyPass
{
    /// <summary>The band's middle row.</summary>
    private const float Middle = 220.5f;

    /// <summary>The band's columns per compass step.</summary>
    private const float BandPerStep = 1;

    /// <summary>The compass steps in one turn.</summary>
    private const int Turn = 1024;

    /// <summary>
    /// Scene time is counted in 45 ms ticks for the star field, and StarsOf wraps the count at
    /// 65536.
    /// </summary>
    private const uint OriginalFrameMs = 45;
    /// <summary>
    /// Rows per unit of tangent is 374 / 2 / halfTangentUp, so a half tangent of 1 gives 187.
    /// </summary>
    private const int ViewRows = 374;
    private const int ViewColumns = 440;
    /// <summary>
    /// Rows sets the star clip to treeDropRows - 24 + 78. A 100-row drop clips stars at 154, and no
    /// drop clips them at 54.
    /// </summary>
    private const int DropBelowHorizon = 24;
    private const int StarClipAboveTrees = 78;

    private sealed record TreeLayer(nint Texture, int Width, int Rows, int TopRows);

    private readonly GpuDevice _gpu;
    private readonly unsafe SDL_GPUTexture* _band;
    private readonly SceneAssets _assets;
    private readonly (TextureImage Sun, TextureImage Moon)? _pictures;
    private readonly GpuTextures _textures;
    private readonly unsafe SDL_GPUTexture* _stars;
    private readonly Dictionary<int, TreeLayer?> _trees = [];

    /// <param name="gpu">The device the pass is drawn on — sampler and pipeline come from it.</param>
    /// <param name="textures">The texture cache — the band, both pictures and the stars upload through it.</param>
    /// <param name="assets">The pictures, the tree drops and the horizons.</param>
    /// <param name="band">The band's picture, or <c>null</c> to draw it white.</param>
    public unsafe SkyPass(GpuDevice gpu, GpuTextures textures, SceneAssets assets, TextureImage? band)
    {
        _gpu = gpu;
        _assets = assets;
        _textures = textures;
        // Without a band picture, the shared white texture stands in.
        _band = band is { } image ? textures.Make(image.Width, image.Height, image.Rgba, false) : textures.White;
        _pictures = assets.SunAndMoon();
        // With no sun and moon pictures, both textures fall back to white and For leaves the
        // pictures out.
        SunTexture = _pictures is (var sun, _) ? textures.Make(sun.Width, sun.Height, sun.Rgba, false) : textures.White;
        MoonTexture = _pictures is (_, var moon) ? textures.Make(moon.Width, moon.Height, moon.Rgba, false) : textures.White;

        // Only spokes 0, 3 and 11 get an entry, matching the spoke checks in For and Trees. Other
        // spokes read back null.
        _trees[0] = MakeTrees(0);
        _trees[11] = MakeTrees(11);
        // Spoke 3 shares spoke 0's layer and texture rather than uploading it a second time.
        _trees[3] = _trees[0];

        // The texture is one turn wide, 1024 columns, by 512 rows.
        _stars = textures.Make(Turn, 512, StarField.Map(StarField.Make(1), out _), false);
    }

    public unsafe SDL_GPUTexture* SunTexture { get; }

    public unsafe SDL_GPUTexture* MoonTexture { get; }

    public unsafe void Draw(SDL_GPUCommandBuffer* commands, SDL_GPURenderPass* pass, in ViewPoint view, float aspect,
        in Atmosphere.Look look, in SceneFrame scene, int clock, float gamma)
    {
        (float right, float up) = view.HalfTangents(aspect);
        (Vector4 sun, Vector4 moon, Vector4 rows) = For(scene, view, up, clock);

        (Vector4 treeScale, Vector4 treeFog) = Trees(scene, view, aspect, look, out SDL_GPUTexture* treeTexture);

        // The order of these vectors must match SkyUniforms. Zenith carries 1 / gamma in w, and
        // the band vector carries Middle, BandPerStep and daylight.
        SkyUniforms uniforms = new(new Vector4(view.Forward, 0), new Vector4(view.Right * right, 0),
            new Vector4(view.Up * up, 0), new Vector4(look.Zenith, 1f / gamma), new Vector4(look.Horizon, 0),
            new Vector4(Middle, BandPerStep, look.DayLight, 1), new Vector4(look.BandShift, 0), look.BandDim,
            new Vector4(look.SkyColour, 0), sun, moon, rows, treeScale, treeFog, StarsOf(scene, look),
            new Vector4(StarTop(look), 0));

        SDL3.SDL_BindGPUGraphicsPipeline(pass, _gpu.Sky);
        SDL3.SDL_PushGPUFragmentUniformData(commands, 0, (nint)(&uniforms), (uint)sizeof(SkyUniforms));
        // Slots 0 to 4 are band, sun, moon, trees and stars. The band repeats so it wraps around
        // the turn, and the rest clamp at their edges.
        SDL_GPUTextureSamplerBinding* bindings = stackalloc SDL_GPUTextureSamplerBinding[5];
        bindings[0] = new() { texture = _band, sampler = _gpu.Repeat };
        bindings[1] = new() { texture = SunTexture, sampler = _gpu.Clamp };
        bindings[2] = new() { texture = MoonTexture, sampler = _gpu.Clamp };
        // This is white whenever Trees found no layer to draw.
        bindings[3] = new() { texture = treeTexture, sampler = _gpu.Clamp };
        bindings[4] = new() { texture = _stars, sampler = _gpu.Clamp };
        SDL3.SDL_BindGPUFragmentSamplers(pass, 0, bindings, 5);
        // Three vertices and no vertex buffer make up the one full-screen triangle.
        SDL3.SDL_DrawGPUPrimitives(pass, 3, 1, 0, 0);
    }

    /// <summary>The per-frame parameters: the two pictures' screen placements and the rows of the horizon. Without
    /// pictures, indoors, or on a spoke with no sky, both pictures are left out and only the rows remain.</summary>
    public (Vector4 Sun, Vector4 Moon, Vector4 Rows) For(in SceneFrame scene, in ViewPoint view, float up, int clock)
    {
        // InteriorBspId >= 0 means indoors, and only spokes 0, 3 and 11 show the sun and moon.
        if (_pictures is not (var sunPicture, var moonPicture) ||
            scene.InteriorBspId >= 0 || scene.Spoke is not (0 or 3 or 11))
        {
            return (Vector4.Zero, Vector4.Zero, Rows(view, up, 0));
        }

        // If the spoke has no horizon, ground stays null and Rows uses the level forward direction
        // instead.
        SceneVec3? ground = _assets.Horizon(scene.Spoke)
            ?.Steady(new SceneVec3(view.Eye.X, view.Eye.Y, view.Eye.Z), Heading(view));
        Vector4 rows = Rows(view, up, TreesOf(scene.Spoke)?.Rows ?? 0, ground);
        // Both pictures are placed against the horizon in rows.X, which may pass through the
        // ground point.
        return (Place(Sun(clock), view, up, sunPicture.Height, rows.X), Place(Moon(clock), view, up, moonPicture.Height, rows.X), rows);
    }

    private TreeLayer? TreesOf(int spoke) => _trees.GetValueOrDefault(spoke);

    private static Vector4 StarsOf(in SceneFrame scene, in Atmosphere.Look look)
        => new(scene.InteriorBspId < 0 && !scene.Atmosphere.Underwater && look.Stars > 0 ? 1 : 0,
            scene.TimeMs / OriginalFrameMs % 65536, 0, 0);

    /// <summary>The brightest colour a star can take over the sky's colour — <see cref="StarField.Brightest"/>.</summary>
    private static Vector3 StarTop(in Atmosphere.Look look)
    {
        // SkyColour is taken on 0..1 and rounded to bytes before StarField.Brightest sees it.
        Vector3 sky = look.SkyColour * 255;
        SceneColor top = StarField.Brightest(new SceneColor((byte)MathF.Round(sky.X), (byte)MathF.Round(sky.Y),
            (byte)MathF.Round(sky.Z)), look.Stars);
        return new Vector3(top.R, top.G, top.B) / 255;
    }

    private unsafe TreeLayer? MakeTrees(int spoke)
    {
        TreeDropPicture? picture = _assets.TreeDrop(spoke);
        return picture is null ? null
            : new TreeLayer((nint)_textures.Make(picture.Image.Width, picture.Image.Height, picture.Image.Rgba, false),
                picture.Image.Width, picture.Image.Height, picture.TopRows);
    }

    /// <remarks>The trees are drawn when the sky is shown, outdoors, above water and on a spoke that has a tree
    /// drop; otherwise the texture is white and both vectors are zero.</remarks>
    private unsafe (Vector4 Scale, Vector4 Fog) Trees(in SceneFrame scene, in ViewPoint view, float aspect,
        in Atmosphere.Look look, out SDL_GPUTexture* texture)
    {
        texture = _textures.White;
        // Only the trees check ShowSky; StarsOf ignores it.
        if (!look.ShowSky || scene.InteriorBspId >= 0 || scene.Atmosphere.Underwater ||
            scene.Spoke is not (0 or 3 or 11))
            return (default, default);
        TreeLayer? layer = TreesOf(scene.Spoke);
        if (layer is null)
            return (default, default);

        texture = (SDL_GPUTexture*)layer.Texture;
        Vector4 colors = new(look.FogColour.X, look.FogColour.Y, look.FogColour.Z, look.PaletteFade);
        return (new Vector4(Middle, TreesPerStep(layer.Width), layer.TopRows, layer.Rows), colors);
    }

    /// <returns>The view's heading rounded to a whole compass step, 0..1023.</returns>
    private static int Heading(in ViewPoint view) => (int)MathF.Round(Turns(view)) & 1023;

    /// <summary>The view's heading in compass steps, on [0, 1024).</summary>
    public static float Turns(in ViewPoint view)
    {
        // Heading 0 looks along +Z and grows toward +X. Forward (1, 0, 0) gives atan2(1, 0) = π/2,
        // which is 256 steps.
        float heading = MathF.Atan2(view.Forward.X, view.Forward.Z) * 1024 / MathF.Tau;
        return heading < 0 ? heading + 1024 : heading;
    }

    /// <summary>Which heading a ray is looking along, in compass steps on [0, 1024).</summary>
    public static float Compass(Vector3 ray)
    {
        float heading = MathF.Atan2(ray.X, ray.Z) * 1024 / MathF.Tau;
        return heading < 0 ? heading + 1024 : heading;
    }

    /// <summary>Which of the band's 1024 columns a ray looks down.</summary>
    public static int BandColumn(Vector3 ray) => (int)MathF.Floor(Middle + Compass(ray) * BandPerStep - 0.5f) & 1023;

    /// <summary>How many times a tree drop of the given width repeats around the band, scaled to compass steps.</summary>
    public static float TreesPerStep(int width) => MathF.Max(1, MathF.Round(2048f / width)) * width / 1024f;

    /// <summary>The sun's direction at a clock given as hhmm.</summary>
    public static Vector3 Sun(int clock)
        => OnTurn((160 * (60 * (clock / 100) + clock % 100 - 720) / 360 + 1280) % Turn);

    /// <summary>The moon's direction at a clock given as hhmm.</summary>
    public static Vector3 Moon(int clock)
    {
        int minutes = 60 * (clock / 100) + clock % 100;
        // Clocks before noon count as the next day, so minutes run 720..2159 and the offset from
        // midnight runs -720..719.
        minutes += minutes < 720 ? 1440 : 0;
        // The moon moves 160 steps per 240 minutes. Midnight gives 1280 % 1024 = 256, straight up.
        // The sum stays on 800..1759, so % never sees a negative value.
        return OnTurn((160 * (minutes - 1440) / 240 + 1280) % Turn);
    }

    /// <summary>Where a picture in the given direction lands on screen, its size in rows, and whether it is drawn at
    /// all — zero when it is behind the eye or straight up or down.</summary>
    public static Vector4 Place(Vector3 direction, in ViewPoint view, float halfTangentUp, int pictureRows,
        float? horizon = null)
    {
        float ahead = Vector3.Dot(direction, view.Forward);
        float flat = MathF.Sqrt(direction.X * direction.X + direction.Z * direction.Z);
        // w stays 0 for a picture behind the eye or straight up or down, which leaves it undrawn.
        if (ahead <= 0 || flat < 1e-6f)
            return Vector4.Zero;

        float rowsPerTangent = ViewRows / 2f / halfTangentUp;
        float horizonRow = horizon ?? Rows(view, halfTangentUp, 0).X;
        // Screen x and y are in units of tangent, like the horizon. The size is half the picture's
        // rows converted the same way: 32 rows at 187 per tangent gives about 0.086.
        return new Vector4(Vector3.Dot(direction, view.Right) / ahead, horizonRow + direction.Y / flat,
            pictureRows / 2f / rowsPerTangent, 1);
    }

    /// <summary>The horizon's height on screen, the rows per unit of tangent, and the row the star field is clipped
    /// at above the trees. When a ground point well ahead of the eye is given, the horizon is taken through it.</summary>
    public static Vector4 Rows(in ViewPoint view, float halfTangentUp, int treeDropRows, SceneVec3? ground = null)
    {
        Vector3 level = new(view.Forward.X, 0, view.Forward.Z);
        float rowsPerTangent = ViewRows / 2f / halfTangentUp;
        // Looking straight up or down there is no level direction, so the horizon is 0 and the
        // star clip row is -1e6.
        if (level.LengthSquared() < 1e-6f)
            return new Vector4(0, rowsPerTangent, -1e6f, 0);

        level = Vector3.Normalize(level);
        if (ground is { } point)
        {
            Vector3 toGround = new Vector3(point.X, point.Y, point.Z) - view.Eye;
            // The ground point is used only when it lies more than one unit ahead along the view.
            // toGround needs no normalising, since only the ratio of its two dots is kept.
            if (Vector3.Dot(toGround, view.Forward) > 1)
                level = toGround;
        }

        return new Vector4(Vector3.Dot(level, view.Up) / Vector3.Dot(level, view.Forward), rowsPerTangent,
            treeDropRows - DropBelowHorizon + StarClipAboveTrees, 0);
    }

    /// <summary>
    /// Angle 0 points along +X and 256 straight up. At noon Sun gives (0 + 1280) % 1024 = 256, so
    /// the noon sun is overhead and Place skips it.
    /// </summary>
    private static Vector3 OnTurn(int angle)
        => new(MathF.Cos(angle * MathF.Tau / Turn), MathF.Sin(angle * MathF.Tau / Turn), 0);
}
