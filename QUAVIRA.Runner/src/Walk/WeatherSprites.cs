/*
 * Turns the rain state into scene sprites. Each streak's screen-space head and tail are
 * unprojected at a depth-derived distance and carried into world space through the camera, then
 * drawn as a translucent strip between them. Flakes are already world positions and become
 * fixed-size squares.
 */
using QUAVIRA.Core.Atmosphere;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

/// <summary>The rain as the scene host draws it: the streaks as oriented segments, the flakes as
/// points.</summary>
public static class WeatherSprites
{
    private const float NearestDrop = 1024, DepthUnits = 32, StreakPixels = 1, Translucency = 0.5f, ViewScale = 220;

    public static List<SceneSprite> Of(Rain rain, CameraState camera)
    {
        var sprites = new List<SceneSprite>(rain.Streaks.Count + rain.Flakes.Count);
        foreach (RainStreak streak in rain.Streaks)
        {
            // Depth 0 gives 1024 and depth 16 gives 1024*32/16 = 2048. The distance grows as depth
            // nears 32.
            float drop = NearestDrop * DepthUnits / (DepthUnits - streak.Depth);
            World(camera, Rain.Unproject(streak.HeadX, streak.HeadY, drop), out SceneVec3 head);
            World(camera, Rain.Unproject(streak.TailX, streak.TailY, drop), out SceneVec3 tail);
            // Width grows with distance: at depth 0 it is 1024/220 ≈ 4.65.
            sprites.Add(new SceneSprite(head, SceneSprite.RainStreak, streak.Shade,
                drop / ViewScale * StreakPixels, 0, SceneSpriteBlend.Translucent, Translucency,
                SceneSpriteShape.Strip, tail, 0));
        }
        // Every flake is 1536/220 ≈ 6.98 on each side.
        float flake = 1536f / ViewScale;
        foreach (QUAVIRA.Core.Vec3 spot in rain.Flakes)
        {
            var at = new SceneVec3(spot.X, spot.Y, spot.Z);
            sprites.Add(new SceneSprite(at, SceneSprite.SnowFlake, 0,
                flake, flake, SceneSpriteBlend.IndexWeighted, 1, SceneSpriteShape.Square, default, 0));
        }
        return sprites;
    }

    private static void World(CameraState camera, QUAVIRA.Core.Vec3 v, out SceneVec3 at)
    {
        // Rotates the camera-relative point by the camera's orientation, then offsets it by the
        // camera position.
        QUAVIRA.Core.Vec3 world = VectorMath.Sum(ModelAttachments.Turned(v, camera.Orientation), camera.Position);
        at = new SceneVec3(world.X, world.Y, world.Z);
    }
}
