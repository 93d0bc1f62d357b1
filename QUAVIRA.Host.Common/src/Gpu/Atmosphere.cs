using System.Numerics;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common.Gpu;

// The day and its light: the sky behind the distance, its fade into the haze,
// and the light the world takes on: daylight, the depths of the sea, or the
// inside of a building.
internal sealed class Atmosphere(TextureImage? band)
{
    /// <summary>
    /// A frame's whole sky and haze. Farthest uses Far when it is above zero, and otherwise falls
    /// back to FogEnd.
    /// </summary>
    public readonly record struct Look(
        Vector4 FogColour, float FogStart, float FogEnd, float DayLight,
        Vector3 Zenith, Vector3 Horizon, bool ShowSky, Vector3 Clear,
        float Veil = 0f, float PaletteFade = 0f,
        Vector3 BandShift = default, Vector4 BandDim = default,
        Vector3 SkyColour = default, float Far = 0f, float Stars = 0f)
    {
        // How heavily the scene is washed toward FogColour.
        public float Veil { get; init; } = Veil;

        // The picture's blend towards the fade colour: the percent's low byte
        // over 256.
        public float PaletteFade { get; init; } = PaletteFade;

        // The sky's shift from a clear day's blue.
        public Vector3 BandShift { get; init; } = BandShift;

        // The sky's own dim colour, with W = 1 where it applies.
        public Vector4 BandDim { get; init; } = BandDim;

        // The sky's own colour.
        public Vector3 SkyColour { get; init; } = SkyColour;

        // The session's view distance in world units; zero for none.
        public float Far { get; init; } = Far;

        // How bright the stars over the sky band are; zero for none.
        public float Stars { get; init; } = Stars;

        // The farthest the view reaches: the view distance, or the fog's end
        // without one.
        public float Farthest => Far > 0f ? Far : FogEnd;
    }

    /// <summary>
    /// The fog range used when the record gives no light fade range, and for the plain day.
    /// </summary>
    public const float FogStart = 9000f, FogEnd = 39000f;

    // The horizon colour: the band's own mid-height mean.
    private readonly Vector3 _horizon = band == null ? new Vector3(0.62f, 0.68f, 0.75f) : Mean(band, 0.40f, 0.62f);
    private readonly Vector3 _bandTop = band == null ? new Vector3(0.20f, 0.35f, 0.70f) : Mean(band, 0.00f, 0.05f);

    /// <summary>
    /// Passed to SkyScene.AtClock for a level's fog. A session's own sky passes 16 instead.
    /// </summary>
    public int RecordedViewDistance { get; set; } = 12;

    // The band's span down the panel, top and bottom.
    public static (float Top, float Bottom) BandSpan => (-0.035f, 0.36f);

    // The tree floors' colours.
    private static (int R, int G, int B) TreeFloor(int i) => i switch
    {
        0 => (41, 33, 0),
        1 => (41, 24, 0),
        2 => (31, 19, 0),
        _ => (47, 33, 0),
    };

    private const int TreeFloorColours = 4; // PROCTREEFLOORS

    // The daylight at a wall time: dim through the night, brightening from
    // 04:00 to 07:30 and darkening again from 17:30 to 21:00.
    public static float DayLight(int hhmm)
    {
        // Integer division splits hours from minutes, so 1730 gives 17 + 30/60 = 17.5.
        float h = hhmm / 100 + (hhmm % 100) / 60f;
        float lit = Smooth(4f, 7.5f, h);            // morning
        float dark = 1f - Smooth(17.5f, 21f, h);    // evening
        // This never drops below 0.35. Midnight gives 0.35 and noon 1.0; at 05:45, h = 5.75 is
        // halfway through the morning, so the result is 0.675.
        return 0.35f + 0.65f * Math.Min(lit, dark);
    }

    private static float Smooth(float from, float to, float x)
    {
        // The clamp holds the value at 0 before from and at 1 after to. from and to must differ.
        float t = Math.Clamp((x - from) / (to - from), 0f, 1f);
        // A cubic ease that is flat at both ends, so light changes gently at dawn and dusk.
        return t * t * (3f - 2f * t);
    }

    // The band's mean colour between two fractions of its height, normalised.
    private static Vector3 Mean(TextureImage image, float from, float to)
    {
        Vector3 sum = Vector3.Zero;
        int n = 0;
        // At least one row is always read, even when the span is thinner than a row. Pixels are
        // four bytes, RGBA.
        for (int r = (int)(from * image.Height); r < Math.Max((int)(to * image.Height), (int)(from * image.Height) + 1); r++)
            for (int c = 0; c < image.Width; c++)
            {
                int o = (r * image.Width + c) * 4;
                sum += new Vector3(image.Rgba[o], image.Rgba[o + 1], image.Rgba[o + 2]);
                n++;
            }
        return sum / (n * 255f);
    }

    // The clear day's blue the sky's band shift is taken from.
    private static readonly Vector3 DayBlue = new Vector3(48f, 104f, 192f) / 255f;

    // The tree floors' colours, each masked to 5/6/5 bits and blended toward
    // the fade colour by the percent's low byte, averaged.
    public static Vector3 FloorFill(SceneColor fade, int percent)
    {
        // Only the low byte counts, so the blend weight is between 0 and 255.
        int p = percent & 255; // logbk_overdraw's low byte, the high one being the clear depth
        Vector3 sum = Vector3.Zero;
        for (int i = 0; i < TreeFloorColours; i++)
        {
            var (r, g, b) = TreeFloor(i);
            // The masks keep 5, 6 and 5 bits; R 41 becomes 40 and G 33 becomes 32.
            sum += new Vector3(Mix(r & 0xf8, fade.R, p), Mix(g & 0xfc, fade.G, p), Mix(b & 0xf8, fade.B, p));
        }
        return sum / (TreeFloorColours * 255f);
    }

    /// <summary>
    /// A blend over 256, so it falls short of either end. For colour 40, fade 200 and weight 128,
    /// it gives 19 + 100 = 119.
    /// </summary>
    private static int Mix(int colour, int fade, int percent) => ((255 - percent) * colour >> 8) + (percent * fade >> 8);

    private static Vector3 Colour(SceneColor colour) => new Vector3(colour.R, colour.G, colour.B) / 255f;

    // The look of one frame: the session's own sky where it has one, else the
    // sea, a building's inside, a level's fog at the clock, or the plain day.
    public Look For(in SceneFrame scene, int? clock = null)
    {
        // A session's own sky wins over every other case. The clock only reshapes it outdoors.
        if (scene.Atmosphere.HasSky)
        {
            bool outside = !scene.Atmosphere.Underwater && scene.InteriorBspId < 0;
            SceneAtmosphere air = scene.Atmosphere;
            if (clock is { } at && outside)
                air = SkyScene.AtClock(ref air, at, 16);
            return GameSky(in scene, in air);
        }

        // An explicit clock overrides the world's own.
        float light = DayLight(clock ?? scene.Atmosphere.WorldClock);
        if (scene.Atmosphere.Underwater)
        {
            Vector3 sea = new Vector3(0.05f, 0.22f, 0.24f) * light;
            // Under water the haze closes in to 200–6000 units and daylight drops to 80%.
            return new Look(new Vector4(sea, 1f), 200f, 6000f, light * 0.8f, sea, sea, false, sea);
        }
        if (scene.InteriorBspId >= 0)
        {
            SceneAtmosphere inside = scene.Atmosphere;
            SceneAtmosphere air = SkyScene.Inside(ref inside, scene.InteriorBspId);
            return GameSky(in scene, in air);
        }
        // A fog colour other than the default marks a level with its own fog.
        if (scene.Atmosphere.FogColor != default(SceneColor))
        {
            SceneAtmosphere level = scene.Atmosphere;
            SceneAtmosphere air = SkyScene.AtClock(ref level, clock ?? scene.Atmosphere.WorldClock, RecordedViewDistance);
            return GameSky(in scene, in air);
        }

        // The tint is fully blue at the 0.35 night floor and fully white at full daylight.
        Vector3 tint = Vector3.Lerp(new Vector3(0.55f, 0.65f, 1f), Vector3.One, Smooth(0.35f, 1f, light));
        Vector3 horizon = _horizon * tint * light;
        Vector3 zenith = Vector3.Lerp(_bandTop * 0.75f, new Vector3(0.1f, 0.2f, 0.45f), 0.5f) * tint * light;
        return new Look(new Vector4(horizon, 1f), FogStart, FogEnd, light, zenith, horizon, band != null, horizon);
    }

    // A session's own sky, from the frame's atmosphere record.
    private Look GameSky(in SceneFrame scene, in SceneAtmosphere air)
    {
        Vector3 horizonFade = Colour(air.FogColor);
        Vector4 fogColour = new(horizonFade, air.FogPercent / 255f);
        // Fog alpha takes the whole percent over 255, while the fade takes only its low byte over
        // 256.
        float paletteFade = (air.FogPercent & 255) / 256f;

        (float d, float far) = air.LightFadeOff > air.LightFullOff
            ? (air.LightFullOff, air.LightFadeOff)
            : (FogStart, FogEnd);

        // Under the sea or inside a building there is no sky: the fog colour
        // fills it.
        if (air.Underwater || scene.InteriorBspId >= 0)
            return new Look(fogColour, d, far, 1f, horizonFade, horizonFade, false, horizonFade, 0f, paletteFade, default, default, default, air.YonDistance);
        Vector3 zenith = Colour(air.SkyColor);
        (int floorFade, SceneColor floorColour) = air.SkyDim;
        // The dim colour counts only when its fade is non-zero; its W of 1 flags that.
        Vector4 floorDim = floorFade != 0
            ? new Vector4(new Vector3(floorColour.R, floorColour.G, floorColour.B) / 256f, 1f)
            : Vector4.Zero;
        // Outdoors the reach is twice YonDistance; the sky-less case above uses YonDistance
        // unchanged.
        return new Look(
            fogColour, d, far, 1f,
            zenith,
            FloorFill(air.FogColor, air.FogPercent),
            band != null,
            horizonFade,
            0f,
            paletteFade,
            zenith - DayBlue,
            floorDim,
            zenith,
            air.YonDistance * 2f,
            air.StarBrightness);
    }
}
