using QUAVIRA.Core.Atmosphere;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

/// <summary>A sky state as the renderer's scene atmosphere.</summary>
public static class SkyScene
{
    /// <summary>
    /// HasSky is always set true.
    /// </summary>
    public static SceneAtmosphere With(in SceneAtmosphere atmosphere, Sky sky) => atmosphere with
    {
        FogColor = Colour(sky.FadeColor),
        FogPercent = sky.SkyColorPercent,
        HasSky = true,
        SkyColor = Colour(sky.SkyColor),
        SkyPercent = sky.SkyPercent,
        StarBrightness = sky.StarBrightness,
        LightFullOff = sky.LightFullOff,
        LightFadeOff = sky.LightFadeOff,
        YonDistance = sky.YonDistance,
        SkyDim = (sky.DimBright, new SceneColor(
            (byte)sky.DimBrightColor.Item1, (byte)sky.DimBrightColor.Item2, (byte)sky.DimBrightColor.Item3))
    };

    private const int Outdoors = -1;
    private const float TileSize = 1024f;

    /// <summary>The outdoor sky at the given clock, its view distance taken from the
    /// atmosphere's yon when it has one.</summary>
    public static SceneAtmosphere AtClock(in SceneAtmosphere atmosphere, int hhmm, int viewDistance = 16)
    {
        // The view distance is in tiles of 1024 units, and the division truncates: a yon of 16384
        // gives 16 and 16000 gives 15. Without a yon the given default is used.
        var sky = new Sky { ViewDistance = atmosphere.YonDistance > 0 ? (int)(atmosphere.YonDistance / TileSize) : viewDistance };
        // Area -1 is outdoors. Outdoors passes sky type 1 (inside), while Inside passes 0
        // (outdoors), so neither finds its own sky already in place and skips the setup.
        sky.Reset(area: Outdoors, underwater: false, skyType: 1, clock: (uint)hhmm);
        // The clock is stored in the atmosphere, and Inside later reads it back from there.
        return With(in atmosphere, sky) with { WorldClock = hhmm };
    }

    /// <summary>The sky for an area's inside at the atmosphere's clock.</summary>
    public static SceneAtmosphere Inside(in SceneAtmosphere atmosphere, int area)
    {
        var sky = new Sky();
        sky.Reset(area: area, underwater: false, skyType: 0, clock: (uint)atmosphere.WorldClock);
        return With(in atmosphere, sky);
    }

    /// <summary>
    /// Reads the value as 0xRRGGBB, each byte cast keeping the low 8 bits: 0x336699 gives 0x33,
    /// 0x66, 0x99.
    /// </summary>
    private static SceneColor Colour(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
