using QUAVIRA.Core;
using QUAVIRA.Core.Atmosphere;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// One transient animation along with the game's scale and anchor: the scaled bitmap
/// is offset from its anchor point by the anchored fraction of its own size, and its
/// size is measured at the game's 220 units from the point of view (a pixel spans
/// the ratio of the view distance to 220 in camera units).
/// </summary>
public readonly record struct TransAnimDraw(
    Vec3 At,
    int Item,
    int Frame,
    float Scale,
    float AnchorX,
    float AnchorY)
{
    /// <summary>The scaled bitmap's sprite, or none nearer than the nearest distance.</summary>
    public SceneSprite? Sprite(CameraState camera, EffectSetPicture picture)
    {
        // Depth along the camera's view axis; the culling and the size scale both come from it.
        float view = Rain.ToView(camera, At).Z;
        // Written as a negation so a NaN depth is rejected along with points closer than 6 units
        // or behind the camera.
        if (!(view >= Nearest))
        {
            return null;
        }
        // The size scale falls off with depth: Scale 300 at depth 100 gives 3.
        float size = (float)(Scale * (double)(float)(1.0 / view));
        (int pictureWidth, int pictureHeight) = !(size > MostEnlarged)
            ? ((int)(picture.Width * (double)size), (int)((double)size * picture.Height))
            : (picture.Width * 3, picture.Height * 3);
        // Truncation can drop a side to zero when far away, for example a 32-wide picture at scale
        // 0.03.
        if (pictureWidth == 0 || pictureHeight == 0)
        {
            return null;
        }
        // At depth 440 each pixel spans 2 units; at 220 it spans 1.
        float unitsPerPixel = view / GameDistance;
        // An anchor of 0.5 centres the sprite on At, and 0 shifts it right by half its width. The
        // vertical offset runs the other way.
        float offsetX = (Half - AnchorX) * pictureWidth * unitsPerPixel;
        float offsetY = (AnchorY - Half) * pictureHeight * unitsPerPixel;
        Vec3 horizontal = ModelAttachments.Turned(new Vec3(1f, 0f, 0f), camera.Orientation);
        Vec3 vertical = ModelAttachments.Turned(new Vec3(0f, 1f, 0f), camera.Orientation);
        return new SceneSprite(
            new SceneVec3(
                At.X + horizontal.X * offsetX + vertical.X * offsetY,
                At.Y + horizontal.Y * offsetX + vertical.Y * offsetY,
                At.Z + horizontal.Z * offsetX + vertical.Z * offsetY),
            Item,
            Frame,
            pictureWidth * unitsPerPixel,
            pictureHeight * unitsPerPixel,
            SceneSpriteBlend.Translucent,
            OpaqueAlpha,
            SceneSpriteShape.Square,
            default,
            0f);
    }

    private const float Nearest = 6f;
    private const float MostEnlarged = 3f;
    private const float OpaqueAlpha = 1f;
    private const float GameDistance = 220f;
    private const float Half = 0.5f;
}
