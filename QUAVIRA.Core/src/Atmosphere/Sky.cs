using System;

namespace QUAVIRA.Core.Atmosphere;

/// <summary>
/// Turns the clock into what the sky looks like: which colour it wears,
/// how bright it stands, how strong the fog over it is, what colour the
/// palette fades toward, and how far the light and the view reach.
/// </summary>
public sealed class Sky
{
    public const int Outdoors = 0;
    public const int Inside = 1;
    public const int Underwater = 2;
    public const int WaterColor = 536134;
    public const int BuildingSkyColor = 0;
    public const int StarColor = 16777215;
    /// <summary>
    /// Multiplied by 1024 in SetSkyFade, so 16 gives a view range of 16384.
    /// </summary>
    public const int DefaultViewDistance = 16;

    private const int AreaOutdoors = -1;
    /// <summary>
    /// The skyPercent of the full day. 255 - 198 = 57 is below PercentFloor, so SkyPercent then
    /// sits at 128 and the stars are off.
    /// </summary>
    private const int FullDay = 198;
    /// <summary>
    /// SetSkyColor clamps SkyPercent and SkyColorPercent into 128..255.
    /// </summary>
    private const int PercentFloor = 128;
    private const int PercentCeiling = 255;
    private const int PaletteSlots = 1024;
    private const int PaletteBatch = 1024;

    // the four colours the sky moves through
    private const int Day = 0;                 // (49,107,193)
    private const int Sunset = 1;              // (159,36,15)
    private const int Night = 2;               // (0,0,21)
    private const int Dawn = 3;                // (120,83,28)

    private const double NearShare = 0.8;
    private const double OneOver128 = .0078125;
    private const float Half = .5f;
    private const float OneOver255F = 1f / 255f;
    private const double OneOver255 = 1 / 255.0;
    private const double HalfD = .5;
    /// <summary>
    /// Over the 59 minutes of a tint, 59 * 4.25 = 250.75 carries the red across nearly all of
    /// 0..255.
    /// </summary>
    private const double RedStep = 4.25;
    private const double FullRed = 255d;
    private const double StarFade = 1.33;
    private const double OneOver127 = 1 / 127.0;

    /// <summary>the red, green and blue of one of the four sky colours</summary>
    private static (int R, int G, int B) SkyColors(int index) => index switch
    {
        Day => (0x31, 0x6B, 0xC1),
        Sunset => (0x9F, 0x24, 0x0F),
        Night => (0x00, 0x00, 0x15),
        Dawn => (0x78, 0x53, 0x1C),
        _ => throw new ArgumentOutOfRangeException(
            nameof(index), index, "the sky has four colours")
    };

    // --- what the sky is drawn wearing, and how on it the world stands ---

    /// <summary>the colour the sky is set to</summary>
    public int SkyColor { get; set; }

    /// <summary>what the palette is faded toward</summary>
    public int FadeColor { get; set; }

    /// <summary>the colour of the fog over the sky</summary>
    public int FogColor { get; set; }

    /// <summary>how thick the fog is</summary>
    public int FogPercent { get; set; }

    /// <summary>0 none, 1 a tinted brightening, -1 fully dimmed</summary>
    public int DimBright { get; set; }

    /// <summary>the red, green, blue of the tint while DimBright is set</summary>
    public (int R, int G, int B) DimBrightColor { get; set; }

    /// <summary>which ambient sound fits the time of day</summary>
    public int AmbientSound { get; set; }

    /// <summary>the clock the sky colour was last worked out for</summary>
    public uint LastSkyClock { get; set; }

    /// <summary>the distance up to which the light stands full</summary>
    public float LightFullOff { get; set; }

    /// <summary>the distance by which the light has faded out</summary>
    public float LightFadeOff { get; set; }

    /// <summary>the far distance of the view</summary>
    public float YonDistance { get; set; }

    public int LightAdjust { get; set; }

    /// <summary>the colour the palette is being faded through</summary>
    public int PaletteColor { get; set; }

    /// <summary>how far the palette fade goes</summary>
    public int PalettePercent { get; set; }

    // --- the fade it has reached, and the clock it was done by ---

    public int SkyPercent { get; set; } = PercentCeiling;

    /// <summary>
    /// SkyPercent plus FogPercent, held in 128..255.
    /// </summary>
    public int SkyColorPercent { get; set; } = PercentCeiling;

    /// <summary>how bright the stars stand</summary>
    public float StarBrightness { get; set; } = 1f;

    /// <summary>
    /// Starts at 1 so it differs from DimBright's 0 until the first update settles it.
    /// </summary>
    public int LastDimBright { get; set; } = 1;

    /// <summary>the last SkyColor, SkyPercent, SkyColorPercent, FogColor
    /// and FogPercent the sky was drawn at — what tells a changed sky from
    /// the same one again</summary>
    public (int Color, int Percent, int ColorPercent, int FogColor, int FogPercent) Last
    { get; set; } = (0, 255, 0, 0, 0);

    /// <summary>how far the view reaches, in units of 1024</summary>
    public int ViewDistance { get; set; } = DefaultViewDistance;

    // --- what the clock alone decides ---

    /// <summary>
    /// Sets the sky up for where the view stands: underwater the watery
    /// sky, indoors the building's sky, outdoors the clock's. Returns the
    /// sky type now in place.
    /// </summary>
    public int Reset(int area, bool underwater, int skyType, uint clock)
    {
        // Cleared first, so that even the early returns below stop the next SetSkyColor from
        // skipping its work on a matching clock.
        LastSkyClock = uint.MaxValue;

        if(underwater)
        {
            if(skyType == Underwater)
            {
                return skyType;
            }
            SkyColor = WaterColor;
            // 0xFF when underwater inside an area, 0xE1 (225) when underwater outdoors.
            SkyPercent = SkyColorPercent = area != AreaOutdoors ? 0xFF : 0xE1;
            // Remembered before the fade and palette are worked out, so the next UpdateOutdoors
            // sees this sky as unchanged.
            Remember();
            FadeColor = SkyColor;
            SetPaletteColor(SkyColor, SkyColorPercent);
            SetSkyFade(true);
            return Underwater;
        }
        if(area != AreaOutdoors)
        {
            if(skyType == Inside)
            {
                return skyType;
            }
            DimBright = LastDimBright = 0;
            SkyColor = BuildingSkyColor;
            SkyPercent = SkyColorPercent = 0xFF;
            Remember();
            CreateFadeColor(SkyColor);
            SetPaletteColor(FadeColor, SkyColorPercent);
            StarBrightness = 0f;
            LightAdjust = 0;
            // Indoors the light is full out to 10240, and both the light and the view end at
            // 16384.
            float full = 0x2800;
            float fade = 0x4000;
            float yon = 0x4000;
            LightFullOff = full;
            LightFadeOff = fade;
            YonDistance = yon;
            return Inside;
        }

        // Worked out before the sky-type check, so an outdoor view already in place still follows
        // the clock.
        SetSkyColor(clock);
        if(skyType == Outdoors)
        {
            return skyType;
        }
        Remember();
        // Coming outdoors drops a tinted brightening but keeps a full dim of -1.
        if(DimBright > 0)
        {
            DimBright = 0;
        }
        LastDimBright = DimBright;
        CreateFadeColor(SkyColor);
        SetPaletteColor(FadeColor, SkyColorPercent);
        SetSkyFade(false);
        return Outdoors;
    }

    private bool _outdoorsThisFrame;   // set each UpdateOutdoors, cleared by UpdatePalettes

    /// <summary>
    /// A frame outside: set the clock's sky, and when it has changed
    /// since last drawn, work out the fade colour, the palette and the
    /// fog again.
    /// </summary>
    public void UpdateOutdoors(uint clock)
    {
        _outdoorsThisFrame = true;
        SetSkyColor(clock);
        // A change in any of the five drawn values reworks the fade, palette and fog, and that
        // frame skips the DimBright check below.
        if(Last != (SkyColor, SkyPercent, SkyColorPercent, FogColor, FogPercent))
        {
            Remember();
            CreateFadeColor(SkyColor);
            SetPaletteColor(FadeColor, SkyColorPercent);
            SetSkyFade(false);
            return;
        }
        if(DimBright != LastDimBright)
        {
            if(DimBright > 0)
            {
                DimBright = 0;
            }
            LastDimBright = DimBright;
        }
    }

    /// <summary>
    /// The frame's palette update. When no outdoor frame came around since
    /// the last one, the remembered clock is cleared so the next outdoor
    /// frame works the sky out afresh.
    /// </summary>
    public void UpdatePalettes()
    {
        if(!_outdoorsThisFrame)
        {
            LastSkyClock = uint.MaxValue;
        }
        _outdoorsThisFrame = false;
        UpdatePalettes(cardPath: true, PaletteSlots);
    }

    /// <param name="cardPath">the palette is taken over in one go</param>
    /// <param name="count">the palette's entry count</param>
    public bool UpdatePalettes(bool cardPath, int count)
    {
        // After the batch path sets PaletteWorking to 1024, every call returns false until
        // SetPaletteColor sets it back to 0.
        if(PaletteWorking >= PaletteSlots)
        {
            return false;
        }

        if(cardPath)
        {
            PaletteFade = (PaletteColor, PalettePercent);
            return true;
        }

        if(count == 0)
        {
            // the palette hasn't been made yet; the count stays where it was
            return false;
        }

        PaletteWorking = PaletteBatch;
        PaletteFade = (PaletteColor, PalettePercent);
        return false;
    }

    // --- the palette the sky is fading through, and how far it has crept ---

    public void SetPaletteColor(int color, int percent)
    {
        PaletteColor = color;
        PaletteWorking = 0;
        // 0..255 stay as they are and 256 becomes 0. A negative percent stays negative under C#'s
        // remainder.
        PalettePercent = percent % 256;
    }

    /// <summary>the count of palette entries reworked so far</summary>
    public uint PaletteWorking { get; set; }

    /// <summary>PaletteColor and PalettePercent as the palette update last
    /// took them</summary>
    public (int Color, int Percent) PaletteFade { get; private set; }

    // --- what one clock says about the sky above it ---

    /// <summary>
    /// Works out the sky for one clock reading (hours times a hundred plus
    /// minutes): which of the four colours stand at it, how far between
    /// them the clock has come, the ambient sound, the sky percents and how
    /// bright the stars are.
    /// </summary>
    public void SetSkyColor(uint clock)
    {
        // With fog on, the sky is worked out again on every call, even for the same clock.
        if(clock == LastSkyClock && FogPercent == 0)
        {
            return;
        }

        LastSkyClock = clock;
        DimBright = 0;

        int skyPercent;
        if(clock >= 0x258 && clock < 0x2BC)
        {
            // dawn — sixty minutes of it, from six
            AmbientSound = 0;
            // At 6:30 (clock 630) this is 30, giving SkyPercent 225 and stars at 1 - 30 * 1.33 /
            // 127 ≈ 0.69.
            int minutes = Minutes(clock, 6);
            skyPercent = minutes > FullDay ? FullDay : minutes;
            CreateSkyColor(Night, Dawn, minutes, 60);
        }
        else if(clock >= 0x2BC && clock < 0x384)
        {
            // morning
            AmbientSound = 1;
            int minutes = Minutes(clock, 7);
            // Morning gives 60..179, and the full day from 9:00 takes 198.
            skyPercent = minutes + 60 > FullDay ? FullDay : minutes + 60;
            CreateSkyColor(Dawn, Day, minutes, 120);
        }
        else if(clock >= 0x384 && clock < 0x6A4)
        {
            // the full day up
            AmbientSound = 2;
            skyPercent = FullDay;
            CreateSkyColor(Day, Day, 0, 600);
        }
        else if(clock >= 0x6A4 && clock < 0x708)
        {
            // sunset, sixty minutes long from seventeen
            AmbientSound = 3;
            int minutes = Minutes(clock, 17);
            skyPercent = FullDay - minutes < 0 ? 0 : FullDay - minutes;
            CreateSkyColor(Day, Sunset, minutes, 60);
        }
        else if(clock >= 0x708 && clock < 0x7D0)
        {
            // the sun going down into night
            AmbientSound = 4;
            int minutes = Minutes(clock, 18);
            // From 18:00 to 20:00 this runs from 138 down to 19, so the clamp to 0 is never
            // reached.
            skyPercent = FullDay - minutes - 60 < 0 ? 0 : FullDay - minutes - 60;
            CreateSkyColor(Sunset, Night, minutes, 120);
        }
        else
        {
            AmbientSound = 5;
            CreateSkyColor(Night, Night, 0, 600);
            skyPercent = 0;

            if(clock >= 0x1F4 && clock < 0x258)
            {
                // predawn: a dim brightening in red, out of dark
                int minutes = Minutes(clock, 5);
                DimBright = 1;
                // Minute 0 gives (255, 240, 240) and minute 59 gives (4, 4, 4).
                DimBrightColor = ((int)(0xFF - minutes * RedStep), 0xF0 - 4 * minutes, 0xF0 - 4 * minutes);
            }
            else if(clock >= 0x7D0 && clock < 0x834)
            {
                // after sunset, the same tint with the sun going in
                int minutes = Minutes(clock, 20);
                DimBright = 1;
                // (0, 0, 0) at 20:00, rising to (250, 236, 236) at 20:59.
                DimBrightColor = ((int)(minutes * RedStep), 4 * minutes, 4 * minutes);
            }
            else if(DimBright != -1)
            {
                // the rest of the dark, fully dimmed
                DimBrightColor = (0xFF, 0xF0, 0xF0);
                DimBright = -1;
            }
        }

        SkyPercent = Math.Clamp(0xFF - skyPercent, PercentFloor, PercentCeiling);
        SkyColorPercent = Math.Clamp(FogPercent + SkyPercent, PercentFloor, PercentCeiling);

        // The stars are off at full day. Once SkyPercent falls below about 160 the formula goes
        // under 0 and is clamped.
        StarBrightness = skyPercent == FullDay
            ? 0f
            : (float)(1 - (0xFF - SkyPercent) * StarFade * OneOver127);
        if(StarBrightness < 0)
        {
            StarBrightness = 0;
        }
    }

    /// <summary>
    /// The sky colour a given step of the way from one colour to another,
    /// blended with the fog colour when there is fog.
    /// </summary>
    public void CreateSkyColor(int from, int to, int step, int steps)
    {
        var (fromR, fromG, fromB) = SkyColors(from);
        var (toR, toG, toB) = SkyColors(to);

        // Integer division truncates. At dawn minute 30, Night (0,0,21) toward Dawn (120,83,28)
        // gives (60, 41, 24).
        int r = fromR + step * (toR - fromR) / steps;
        int g = step * (toG - fromG) / steps + fromG;
        int b = step * (toB - fromB) / steps + fromB;

        if(FogPercent != 0)
        {
            // SetSkyColor calls this before it sets SkyPercent, so the blend reads the previous
            // reading's percent. SkyPercent in 128..255 gives fogScale 0..384, so fogPercent is at
            // least 128 and never zero.
            int fogScale = 0x180 * (SkyPercent - PercentFloor) / 0x7F;
            int fogPercent = fogScale + PercentFloor;

            // The fog colour carries a weight of 128 against the sky's fogScale. At SkyPercent 128
            // only the fog colour remains.
            r = ((FogColor >> 16 & 0xFF) * PercentFloor + fogScale * r) / fogPercent;
            g = ((FogColor >> 8 & 0xFF) * PercentFloor + fogScale * g) / fogPercent;
            b = ((FogColor & 0xFF) * PercentFloor + fogScale * b) / fogPercent;
        }

        // + binds before &, so the mask applies to the packed sum and clears the low two bits of
        // each channel.
        SkyColor = (r << 16) + (g << 8) + b & 0xFCFCFC;
    }

    /// <summary>The colour blended into the palette after the sky. Darkens
    /// a colour via HSV by how far the sky colour percent falls below full:
    /// value scaled down, saturation scaled, hue dropped once the
    /// saturation is gone.</summary>
    public void CreateFadeColor(int color)
    {
        // a runs from 0.5 at SkyColorPercent 255 down to about 0.002 at 128.
        float a = (float)(HalfD - (0xFF - SkyColorPercent) * OneOver255);
        if(0 > a)
        {
            a = 0;
        }
        else if(a > Half)
        {
            a = Half;
        }

        float b = (float)(a + HalfD);
        if(b < Half)
        {
            b = Half;
        }
        else if(b >= 1)
        {
            b = 1;
        }

        var hsv = Hsv.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color);

        float saturation = (float)((double)hsv.S * b);
        float hue = 0f < saturation ? hsv.H : -1f;
        // At SkyColorPercent 255 the value halves and the saturation is kept. At 128 the value is
        // nearly kept and the saturation roughly halves.
        float value = (float)((1d - a) * hsv.V);

        var (r, g, blue) = Hsv.ToRgb(new HsvColor(hue, saturation, value));
        FadeColor = (r << 16) + (g << 8) + blue;
    }

    /// <summary>The fog and light falloff over the view.</summary>
    public void SetSkyFade(bool underwater)
    {
        LightAdjust = 0;

        int viewRange = ViewDistance << 10;
        if(underwater)
        {
            LightFullOff = 0f;
            LightFadeOff = viewRange;
            YonDistance = viewRange;
            return;
        }

        // 0 at night (SkyPercent 255). 127 at full day without fog.
        int fog = (0xFF - SkyPercent) * (0xFF - FogPercent) / PercentCeiling;

        // The 128s cancel, leaving 56 * fog + 1024: 8136 at full day, 1024 at night.
        int distance = PercentFloor * 0x38 * fog / PercentFloor + 0x400;
        int adjust = FogPercent * (distance / 2) / PercentCeiling;

        double near = viewRange * NearShare;
        // Day with no fog and the default view: near is 13107.2, and far is 3276.8 * 127 / 128 +
        // 13107.2 = 16358.4.
        double far = (viewRange - near) * fog * OneOver128 + near;

        // the fade pulls in closer the thicker the fog
        LightFadeOff = (float)far;
        far = LightFadeOff - far * .5 * FogPercent * OneOver255F;
        LightFadeOff = (float)far;
        float half = (float)(far * .5);

        distance -= adjust;
        // Full light never reaches past half the fade distance. Day without fog gives min(8136,
        // 8179.2) = 8136.
        LightFullOff = distance > half ? half : distance;

        YonDistance = viewRange;
    }

    /// <summary>the minutes the clock stands past the given hour</summary>
    private static int Minutes(uint clock, int hour)
        => ((int)(clock / 100) - hour) * 60 + (int)(clock % 100);

    /// <summary>what the sky is saved as once it's in the palette</summary>
    private void Remember() => Last = (SkyColor, SkyPercent, SkyColorPercent, FogColor, FogPercent);
}
