/*
 * Describes one sprite for the scene and converts its Item code to and from bitmap indices and
 * glow kinds, which share one negative range with fixed items such as RainStreak.
 */
namespace QUAVIRA.HostApi;

public readonly record struct SceneSprite(
    SceneVec3 Position,
    // Bitmap N is item -(64+N); glow k is -(2+k).
    int Item,
    int Frame,
    float Width,
    float Height,
    SceneSpriteBlend Blend,
    float Alpha,
    SceneSpriteShape Shape = SceneSpriteShape.Square,
    SceneVec3 To = default,
    float Turn = 0)
{
    public const int WaterBubble = -1;
    public const int RainStreak = -40;
    public const int SnowFlake = -41;
    public const int RainShades = 64;
    public const int TwistedMaster = -42;
    private const int FirstBitmap = -64;
    public const int MostBitmaps = 32;
    private const int FirstGlow = -2;

    public static int Bitmap(int index) => FirstBitmap - index;

    public static int? BitmapOf(int item)
    {
        // Item -70 gives bitmap 6, while -96 would give 32, which is past MostBitmaps, so it
        // returns null.
        if (item > FirstBitmap || FirstBitmap - item >= MostBitmaps)
            return null;

        return FirstBitmap - item;
    }

    public static int Glow(SceneGlow glow) => FirstGlow - (int)glow;

    public static SceneGlow? GlowOf(int item)
    {
        // Glow codes run from -2 to -20, for glow kinds 0 to 18.
        if (item > FirstGlow || FirstGlow - item > 18)
            return null;

        return (SceneGlow)(FirstGlow - item);
    }
}
