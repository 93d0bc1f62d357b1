using System;
using System.Collections.Generic;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Atmosphere;

/// <summary>HSV colour — H degrees in [0,360), or less than 0 when undefined; S, V in [0,1].</summary>
public readonly record struct HsvColor(float H, float S, float V);

/// <summary>Conversion between HSV and byte RGB.</summary>
public static class Hsv
{
    /// <summary>Hue of a colour with no hue at all.</summary>
    public const float Undefined = -1f;

    private const float OneOver255 = 1f / 255f;
    private const float OneOver60 = 1f / 60f;
    private const float FullTurn = 360f;
    private const float Sixty = 60f;
    private const float Channel = 255f;

    /// <summary>RGB to HSV, with each channel first scaled into [0,1].</summary>
    public static HsvColor FromRgb(byte r, byte g, byte b)
    {
        var red = (float)(r * (double)OneOver255);
        var green = (float)(g * (double)OneOver255);
        var blue = (float)(b * (double)OneOver255);

        // Max of the three, earlier test winning ties.
        float max = red > blue && red > green
            ? red
            : (blue > green ? blue : green);
        float min = red < blue && red < green
            ? red
            : (blue < green ? blue : green);

        float s;
        float v = max;
        if (max != 0f)
        {
            s = (float)(((double)max - min) / max);
        }
        else
        {
            s = 0f;
        }

        if (s == 0f)
        {
            // A colour with no saturation, black included, has no hue, so grey returns Undefined;
            // ToRgb turns S = 0 with H = Undefined back into the grey V.
            return new HsvColor(Undefined, s, v);
        }

        float difference = (float)((double)max - min);
        float redZ = 0f;
        if (red == max)
        {
            redZ = (float)(((double)green - blue) / difference);
        }
        else if (green == max)
        {
            redZ = (float)(((double)blue - red) / difference + 2.0);
        }
        else if (blue == max)
        {
            redZ = (float)(((double)red - green) / difference + 4.0);
        }

        // Before scaling, the hue lies in [-1, 5) sixths of a turn. Magenta (255, 0, 255) ties red
        // with blue, takes the red branch and gives -1 * 60 = -60, which wraps to 300.
        redZ = (float)(redZ * (double)Sixty);
        if (redZ < 0f)
        {
            redZ = (float)(redZ + (double)FullTurn);
        }

        return new HsvColor(redZ, s, v);
    }

    /// <summary>HSV to RGB, truncating each channel to a whole byte.</summary>
    public static (byte R, byte G, byte B) ToRgb(HsvColor colour)
    {
        float red = 0f;
        float green = 0f;
        float blue = 0f;

        (float H, float S, float V) = colour;
        if (S == 0f)
        {
            if (H == Undefined)
            {
                red = V;
                green = V;
                blue = V;
            }

            return (Chop(red), Chop(green), Chop(blue));
        }

        float h = H;
        // 360 is mapped to 0 so that the segment stays within 0..5.
        if (h == FullTurn)
        {
            h = 0f;
        }

        var hOver60 = h * (double)OneOver60;
        // Truncation picks the sixth of the circle and leaves fraction in [0, 1). H = 30, S = 1, V
        // = 1 gives segment 0 and fraction 0.5, so rising = 0.5 and the result is (255, 127, 0).
        var segment = (float)(int)hOver60;
        var fraction = hOver60 - segment;

        float low = (float)((1.0 - S) * V);
        float falling = (float)(V * (1.0 - S * fraction));
        float rising = (float)(V * (1.0 - S * (1.0 - fraction)));

        (float a, float b, float c) = segment switch
        {
            0f => (V, rising, low),
            1f => (falling, V, low),
            2f => (low, V, rising),
            3f => (low, falling, V),
            4f => (rising, low, V),
            5f => (V, low, falling),
            _ => (red, green, blue),
        };

        return (Chop(a), Chop(b), Chop(c));
    }

    // (int)(channel * 255.0), truncated not rounded.
    private static byte Chop(float channel) => (byte)(int)(channel * (double)Channel);
}

/// <summary>
/// One drawn rain streak, in screen pixels: a line from head (x1,y1) to tail (x2,y2), with the
/// depth that picked it and the grey it is to be drawn in.
/// </summary>
public readonly record struct RainStreak(int HeadX, int HeadY, int TailX, int TailY, int Depth, int Shade);

/// <summary>
/// The rain and the snow: 256 drops and 2048 flakes, their slanting and their falling, and the
/// grey the sky brightness gives the drops.
/// </summary>
/// <remarks>
/// Each call draws either snow or rain, as the call's temperature says; <see cref="Snowing"/>
/// tells which one the last call asked for.
/// </remarks>
public sealed class Rain
{
    private readonly TrigTables _trig;

    /// <summary>The number of rain drops.</summary>
    public const int DropCount = 256;

    /// <summary>The number of snow flakes.</summary>
    public const int FlakeCount = 2048;

    /// <summary>The number of grey shades a streak may take.</summary>
    public const int Shades = 64;

    /// <summary>The flake cube's size.</summary>
    public const float FlakeSize = 1536f;

    /// <summary>Below this temperature the flakes fall instead of the drops.</summary>
    private const int SnowBelow = 32;

    // The rain box: drops start at x in [100, 540).
    private const int LeftmostColumn = 100;
    private const int ColumnRange = 440;
    private const int RightmostColumn = 540;

    // Drops start at y in [0, 374), and are hidden once past 374.
    private const int RowRange = 374;
    private const int LowestRow = 374;

    /// <summary>Drop depths run over 24 classes, scaled by 1/32 into the slant.</summary>
    private const int DepthClasses = 24;
    private const int DepthUnits = 32;

    // The slant's sideways speed: 250 * the call's speed.
    private const int SidewaysScale = 250;

    /// <summary>How far ahead of the camera the rain's slant is measured.</summary>
    private const float Ahead = 1024f;

    // A whole turn, and the mask that keeps an angle within it.
    private const int Turn = 1024;
    private const int TurnMask = 1023;

    // The sky's full brightness.
    private const int SkyFull = 255;

    // The flake cube's extent along each axis.
    private const int FlakeCube = 4096;

    // The snow fall: (crt % 32) - 16 across, (-64 - (crt % 16)) down, (crt % 32) - 16 deep.
    private const int FlakeDrift = 32;
    private const int FlakeHalfDrift = 16;
    private const int FlakeFall = 64;
    private const int FlakeFallRange = 16;

    // The fall step: drop speed * 0.8.
    private const double FallScale = 0.8;

    // The shading, in double precision.
    private const double ShadeGain = 0.15;
    private const double ShadeUnit = 0.0078125;
    private const double LeastShadeDouble = 0.25;
    private const double MostShade = 0.4;

    // The same limits as singles.
    private const float LeastShade = 0.25f;
    private const float MostShadeFloat = 0.4f;
    private const float ShadePerDepth = 0.03125f;

    // The flake cube's near and far edges about the camera, and its wrap.
    private const float NearEdge = -FlakeCube / 2f;
    private const float FarEdge = FlakeCube / 2f;
    private const float Wrap = FlakeCube;

    // The projection: the screen centre and the scale.
    private const float CentreX = 319.5f;
    private const float CentreY = 187.5f;
    public const float ViewScale = 220f;

    // The drops: their screen positions and depths.
    private readonly int[] _x;
    private readonly int[] _y;
    private readonly short[] _depth;

    // The flakes, in world coordinates.
    private readonly Vec3[] _flakes;

    // What the last Draw produced for the rain.
    private readonly List<RainStreak> _streaks;

    /// <summary>Velocity, FallStep and DropLength start at 12000, 38 and 64.</summary>
    public Rain(TrigTables trig)
    {
        _trig = trig;
        _x = new int[DropCount];
        _y = new int[DropCount];
        _depth = new short[DropCount];
        _flakes = new Vec3[FlakeCount];
        _streaks = new List<RainStreak>();

        Velocity = 12000;
        FallStep = 38;
        DropLength = 64;
    }

    /// <summary>The screen offset from a drop's head to its tail, set by each rain draw.</summary>
    public (int Dx, int Dz) Slant { get; private set; }

    /// <summary>The downward speed of the slant's vector: 12000 at start, 250 * the drop speed once it rains.</summary>
    public int Velocity { get; private set; }

    /// <summary>The rain's fall step: 38 at start, 0.8 * the drop speed once it rains.</summary>
    public int FallStep { get; private set; }

    /// <summary>The rain drop length: 64 at start.</summary>
    public int DropLength { get; private set; }

    /// <summary>
    /// Whether the last call given to <see cref="Draw"/> asked for snow rather than rain.
    /// False before it has been called at all.
    /// </summary>
    public bool Snowing { get; private set; }

    /// <summary>
    /// What the last <see cref="Draw"/> produced for the rain, or empty when it had no call or
    /// it snowed.
    /// </summary>
    public IReadOnlyList<RainStreak> Streaks => _streaks;

    /// <summary>The flakes while <see cref="Snowing"/> and <see cref="Drawn"/>, and empty the rest.</summary>
    public IReadOnlyList<Vec3> Flakes => Snowing switch
    {
        true when Drawn => _flakes,
        _ => Array.Empty<Vec3>(),
    };

    /// <summary>Whether the last <see cref="Draw"/> was given a call at all.</summary>
    public bool Drawn { get; private set; }

    /// <summary>One drop: its x, y and depth.</summary>
    public (int X, int Y, int Depth) Drop(int slot) => (_x[slot], _y[slot], _depth[slot]);

    /// <summary>Set one drop.</summary>
    public void SetDrop(int slot, int x, int y, int depth)
    {
        // Setting both x and y to 0 turns the drop off, so the next draw places it afresh with a
        // new depth.
        _x[slot] = x;
        _y[slot] = y;
        _depth[slot] = (short)depth;
    }

    /// <summary>One flake, for in-place changes.</summary>
    public ref Vec3 Flake(int i) => ref _flakes[i];

    /// <summary>
    /// Velocity, FallStep and DropLength reset as the constructor has them, the drop positions
    /// cleared so each is placed afresh when next drawn, and the flakes redrawn from the
    /// random source: crt() % FlakeCube for each axis of each flake in turn.
    /// </summary>
    public void Init(Func<int> crt)
    {
        Velocity = 12000;
        FallStep = 38;
        DropLength = 64;
        Array.Clear(_x);
        Array.Clear(_y);

        for (var i = 0; i < FlakeCount; i++)
        {
            // Flakes start in [0, 4095] on each axis for a non-negative crt(). The first snow
            // frame wraps them about the camera.
            float x = crt() % FlakeCube;
            float y = crt() % FlakeCube;
            float z = crt() % FlakeCube;
            _flakes[i] = new Vec3(x, y, z);
        }
    }

    /// <summary>
    /// Copies another instance's drops, flakes and settings over this one's; the streaks are
    /// cleared and <see cref="Drawn"/> is reset.
    /// </summary>
    public void CopyFrom(Rain other)
    {
        // Drawn is reset while Snowing is copied, so Flakes stays empty until this instance draws.
        other._x.CopyTo(_x, 0);
        other._y.CopyTo(_y, 0);
        other._depth.CopyTo(_depth, 0);
        other._flakes.CopyTo(_flakes, 0);

        (int dx, int dz) = other.Slant;
        int velocity = other.Velocity;
        int fallStep = other.FallStep;
        int dropLength = other.DropLength;
        bool snowing = other.Snowing;

        Slant = (dx, dz);
        Velocity = velocity;
        FallStep = fallStep;
        DropLength = dropLength;
        Snowing = snowing;
        _streaks.Clear();
        Drawn = false;
    }

    /// <summary>
    /// One frame: the call's snow fall, or its rain -- the slant and every drop's fall -- with
    /// each streak's grey from the sky brightness.
    /// </summary>
    /// <param name="call">The rain call; <see langword="null"/> when there is none.</param>
    /// <param name="camera">The renderer's camera.</param>
    /// <param name="frameSeconds">The time the frame covers.</param>
    /// <param name="skyPercent">The sky brightness, out of 255.</param>
    /// <param name="random">The random source the drops are placed from.</param>
    /// <param name="crt">The random source the flakes drift by.</param>
    public void Draw(RainCall? call, CameraState camera, float frameSeconds, int skyPercent, GameRandom random,
        Func<int> crt)
    {
        _streaks.Clear();
        // Drawn is set before the null return, so a null call leaves Drawn false and Streaks
        // empty. Snowing and the rain settings keep their last values.
        Drawn = call is not null;
        if (call is not { } body)
        {
            return;
        }

        // More drops than the arrays hold are clamped to 256; a negative count draws none.
        int drops = Math.Min(body.Drops, DropCount);
        Snowing = body.Temperature < SnowBelow;

        // Snow returns before Velocity, FallStep, DropLength and Slant are touched, so they keep
        // the last rain's values.
        if (Snowing)
        {
            SnowFall(camera.Position, crt);
            return;
        }

        // These must be set before SlantOf, which reads Velocity and DropLength. A DropSpeed of 50
        // gives Velocity 12500 and FallStep 40.
        Velocity = SidewaysScale * body.DropSpeed;
        DropLength = body.DropLength;
        FallStep = X87.Chop(body.DropSpeed * FallScale);
        Slant = SlantOf(camera, body.Direction, body.Speed);

        (int baseline, float steps) = Shading(skyPercent);
        for (var i = 0; i < drops; i++)
        {
            RainStreak drop = Fall(i, frameSeconds, random);
            // Each depth class takes 0.5 off the baseline. With baseline 16 and depth 23, 16 -
            // 11.5 chops to 4; the clamp keeps the grey within the 64 shades.
            var shade = X87.Chop(baseline - (double)_depth[i] * steps);
            _streaks.Add(drop with { Shade = Math.Clamp(shade, 0, 63) });
        }
    }

    /// <summary>
    /// One drop's streak in screen pixels and its fall. A drop that leaves the rain box is
    /// turned off, to be placed afresh next time.
    /// </summary>
    private RainStreak Fall(int i, float frameSeconds, GameRandom random)
    {
        // An all-zero slot is a drop that was turned off: place it afresh.
        if (_x[i] == 0 && _y[i] == 0)
        {
            _x[i] = random.Next(ColumnRange) + LeftmostColumn;
            _y[i] = random.Next(RowRange);
            _depth[i] = (short)random.Next(DepthClasses);
        }

        var x = _x[i];
        var y = _y[i];
        var depth = _depth[i];
        (int dx, int dz) = Slant;
        // The tail is measured back from the head along the slant, shortened by depth/32. With dx
        // = 10 and depth 8, the tail is x - 10 + 80/32 = x - 8, and the integer division
        // truncates.
        var x2 = x - dx + dx * depth / DepthUnits;
        var y2 = y - dz + dz * depth / DepthUnits;

        var drop = new RainStreak(x, y, x2, y2, depth, Shade: 0);

        // Deeper drops fall more slowly: FallStep 38 at depth 23 gives 15. Once depth exceeds
        // FallStep the step turns negative.
        int fallStep = FallStep - depth;
        // Drops move against the slant's direction, scaled by the frame's time.
        _x[i] = X87.Chop(x - (double)(fallStep * dx) * frameSeconds);
        _y[i] = X87.Chop(y - (double)(fallStep * dz) * frameSeconds);

        if (_x[i] == x && _y[i] == y)
        {
            // A drop that did not move is placed afresh.
            _x[i] = random.Next(ColumnRange) + LeftmostColumn;
            _y[i] = random.Next(RowRange);
        }

        var screenX = _x[i];
        var screenY = _y[i];
        // Both the new head and its tail must lie inside the box; otherwise the drop is switched
        // off.
        if (screenX < LeftmostColumn || screenX - dx < LeftmostColumn ||
            screenX > RightmostColumn || screenX - dx > RightmostColumn ||
            screenY < 0 || screenY - dz < 0 ||
            screenY > LowestRow || screenY - dz > LowestRow)
        {
            _x[i] = 0;
            _y[i] = 0;
        }

        // The streak is the drop's position before this frame's fall, so a drop switched off here
        // is still drawn once.
        return drop;
    }

    /// <summary>
    /// The baseline grey every drop starts from, and the grey lost per depth class: the shade
    /// is 0.25 + the sky's darkness * 0.15 / 128, kept within [0.25, 0.4].
    /// </summary>
    private static (int Baseline, float StepsPerDepth) Shading(int skyPercent)
    {
        // Full sky (255) gives 0.25 and a baseline of 16. Sky 0 gives 255 * 0.15 / 128 + 0.25 ≈
        // 0.549, capped at 0.4 for a baseline of 25. Sky above 255 would fall below 0.25 and is
        // lifted back to it.
        double growth = (SkyFull - skyPercent) * ShadeGain * ShadeUnit + LeastShadeDouble;
        var shade = (float)growth;
        if (X87.Below(growth, LeastShadeDouble))
        {
            shade = LeastShade;
        }
        else if (X87.Above(shade, MostShade))
        {
            shade = MostShadeFloat;
        }

        var baseline = X87.Chop(Shades * (double)shade);
        // The grey lost per depth class is 0.5 whatever the sky, so depths 0..23 darken a streak
        // by up to 11.5.
        var steps = 0.5f;
        return (baseline, steps);
    }

    /// <summary>The slant: a point ahead of the camera and that point moved along the fall's direction, both projected, and their screen deltas.</summary>
    private (int Dx, int Dz) SlantOf(CameraState camera, int direction, int speed)
    {
        // The mask keeps the angle in [0, 1023]; 1030 becomes 6 and -1 becomes 1023.
        int angle = direction & TurnMask;
        var sideways = SidewaysScale * speed;

        // The slant is measured at a point 1024 units ahead, so it depends on where the camera
        // looks as well as on the wind.
        Vec3 start = VectorMath.Sum(ModelAttachments.Turned(new Vec3(0f, 0f, Ahead), camera.Orientation), camera.Position);
        Vec3 step = VectorMath.NormalizedByInverse(new Vec3((float)(sideways * (double)_trig.Cosine(angle)), Velocity,
            (float)(sideways * (double)_trig.Sine(angle))));
        step = new Vec3((float)((double)step.X * DropLength), (float)((double)step.Y * DropLength),
            (float)((double)step.Z * DropLength));
        Vec3 end = VectorMath.Sum(start, step);

        (float sx, float sy) = Project(ToView(camera, start));
        (float ex, float ey) = Project(ToView(camera, end));
        return (X87.Chop((double)ex - sx), X87.Chop((double)ey - sy));
    }

    /// <summary>A world point relative to the camera, turned into the camera's view.</summary>
    public static Vec3 ToView(CameraState camera, Vec3 at) =>
        ModelAttachments.Turned(VectorMath.Delta(camera.Position, at), camera.View);

    /// <summary>
    /// X * 220 / Z + 319.5 and 187.5 - Y * 220 / Z.
    /// </summary>
    public static (float X, float Y) Project(Vec3 v)
    {
        // A point at Z = 0 projects to infinity, and points behind the camera project mirrored.
        // (220, 0, 220) lands at (539.5, 187.5).
        var inverseDepth = 1.0 / v.Z;
        return ((float)(v.X * inverseDepth * ViewScale + CentreX),
            (float)(CentreY - v.Y * inverseDepth * ViewScale));
    }

    /// <summary>The inverse of <see cref="Project"/> for one pixel at a depth.</summary>
    public static Vec3 Unproject(float x, float y, float depth) => new(
        (x - CentreX) * depth / ViewScale,
        (CentreY - y) * depth / ViewScale,
        depth);

    /// <summary>The snow: each flake drifts sideways, falls, and wraps within the cube about the camera's position.</summary>
    private void SnowFall(Vec3 centre, Func<int> crt)
    {
        for (var i = 0; i < FlakeCount; i++)
        {
            // For a non-negative crt(), sideways drift is in [-16, 15] and the fall in [-79, -64]
            // per frame. Each flake takes three crt() values, in x, y, z order.
            int dx = crt() % FlakeDrift - FlakeHalfDrift;
            int dy = -FlakeFall - crt() % FlakeFallRange;
            int dz = crt() % FlakeDrift - FlakeHalfDrift;
            ref Vec3 flake = ref _flakes[i];
            flake = new Vec3((float)((double)dx + flake.X), (float)((double)dy + flake.Y), (float)((double)dz + flake.Z));

            // Wrapping after the move keeps every flake in the 4096-wide cube about the camera.
            flake = new Vec3(Within(centre.X, flake.X), Within(centre.Y, flake.Y), Within(centre.Z, flake.Z));
        }
    }

    /// <summary>Wraps a coordinate by whole cube widths until it lies within half a cube of the centre.</summary>
    private static float Within(float centre, float at)
    {
        // With centre 0, a flake at -2100 becomes 1996. Each loop pass moves one cube width, so a
        // flake far from the camera takes one pass per 4096 units.
        while (X87.Above(centre + (double)NearEdge, at))
        {
            at = (float)(at + (double)Wrap);
        }

        while (X87.Above(at, centre + (double)FarEdge))
        {
            at = (float)(at - (double)Wrap);
        }

        return at;
    }
}
