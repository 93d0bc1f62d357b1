/*
 * Advances every live storm effect by one frame. Run first animates the storm models, then steps
 * the flame frames of each live effect that has a flame set, and the piece frames of each bomb. It
 * then hands each in-use record to its family's logic by Kind, frees the record and lowers
 * StormCount when that logic returns false, and finally ages the record. Flame animation runs on a
 * per-record FrameTimer that carries leftover time between frames.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// One frame of every live storm effect.
/// </summary>
public sealed class StormFrame
{
    private readonly EffectTable _effects;
    private readonly StormAiming _aiming;
    private readonly StormRain _rain;
    private readonly BreathFlames _breaths;
    private readonly CloudFlames _clouds;
    private readonly BallFlights _balls;
    private readonly IEffectSeams _client;

    /// <summary>
    /// How fast the flames animate, and how long a frame lasts.
    /// </summary>
    private const double FramesPerSecond = 16d;
    /// <summary>
    /// Equals 1 / FramesPerSecond, so Steps can take off exactly the time its whole steps used up.
    /// </summary>
    private const double FrameTime = 0.0625;

    /// <summary>
    /// The flame sets a bomb's pieces turn through.
    /// </summary>
    private const int BombSet = 3;
    private const int FlameSet = 0;

    public StormFrame(
        EffectTable effects,
        StormAiming aiming,
        StormRain rain,
        BreathFlames breaths,
        CloudFlames clouds,
        BallFlights balls,
        IEffectSeams seams)
    {
        _effects = effects;
        _aiming = aiming;
        _rain = rain;
        _breaths = breaths;
        _clouds = clouds;
        _balls = balls;
        _client = seams;
    }

    public void Run()
    {
        _client.AnimateStormModels();
        AnimateFlames();
        AnimateBombs();

        float seconds = _effects.FrameSeconds;
        foreach (var r in _effects.Storms)
        {
            if (r.InUse == 0)
            {
                continue;
            }

            // RunFamily sees the age from before this frame's time is added below.
            if (!RunFamily(r, seconds))
            {
                r.InUse = 0;
                _effects.StormCount--;
            }

            r.Age2 = (float)((double)seconds + (double)r.Age2);
            r.Age = (float)((double)seconds + (double)r.Age);
        }
    }

    /// <summary>
    /// The per-family live logic; <c>false</c> ends the effect.
    /// </summary>
    private bool RunFamily(StormRecord r, float seconds)
    {
        switch (r.Kind)
        {
            // Rain, breath and cloud keep making pieces while young. They stay alive while Handle
            // reports something left, or while the age is still under the duration.
            case 61 or 62 or 63 or 75 or 82:
                if (X87.Below(r.Age, r.Duration))
                {
                    _rain.Create(r);
                }

                return _rain.Handle(r) || X87.Below(r.Age, r.Duration);

            case 24 or 25 or 67:
                // Re-aimed before new flames are made, so they start from this frame's positions.
                _aiming.Breath(r);
                if (X87.Below(r.Age, r.Duration))
                {
                    _breaths.Create(r);
                }

                return _breaths.Handle(r) || X87.Below(r.Age, r.Duration);

            case 68 or 69 or 96:
                // Clouds keep their own CloudAge, advanced here before the check, apart from Age.
                double cloud = seconds + (double)r.CloudAge;
                r.CloudAge = (float)cloud;
                if (X87.Below(cloud, r.Duration))
                {
                    _clouds.Create(r);
                }

                return _clouds.Handle(r) || X87.Below(r.CloudAge, r.Duration);

            case 4:
                return _balls.Bomb(r);

            case 71:
                return Ring(r);

            case 0 or 8 or 73 or 74 or 77:
                return _balls.Ball(r);

            default:
                // Kinds not listed stay alive untouched.
                return true;
        }
    }

    /// <summary>
    /// A smoke ring's pieces spread out from where it was made until it
    /// is gone.
    /// </summary>
    public bool Ring(StormRecord r)
    {
        // Each live piece moves Speed × FrameSeconds along its direction.
        float step = (float)((double)r.Speed * _effects.FrameSeconds);
        bool any = false;
        foreach (var p in r.Pieces)
        {
            if ((p.Flags & 1) == 0)
            {
                continue;
            }

            p.Position = VectorMath.Sum(p.Position, VectorMath.Scale(p.Direction, step));
            any = true;
            // Once the age reaches the duration, each live piece still moves this frame and is
            // then cleared.
            if (X87.AboveOrEqual(r.Age, r.Duration))
            {
                p.Flags = 0;
                r.Count--;
            }
        }

        // True while any piece moved this frame, so the ring is only freed on the first frame that
        // finds none left.
        return any;
    }

    /// <summary>
    /// Every live effect's flames turn through their set by the whole
    /// frames owed.
    /// </summary>
    public void AnimateFlames()
    {
        foreach (var r in _effects.Storms)
        {
            if (r.InUse == 0)
            {
                continue;
            }

            // Kinds with no flame set are skipped. Bombs get their frames in AnimateBombs instead.
            if (FlameSetOf(r.Kind) is not { } set)
            {
                continue;
            }

            int frames = _client.FrameCount(set);
            int steps = Steps(r);
            if (steps == 0)
            {
                continue;
            }

            foreach (var p in r.Pieces)
            {
                if ((p.Flags & 1) != 0)
                {
                    // Wraps within the set's frame count.
                    p.Frame = (p.Frame + steps) % frames;
                }
            }
        }
    }

    /// <summary>
    /// A bomb's first piece turns through the burst set, the rest through
    /// the drifting set.
    /// </summary>
    public void AnimateBombs()
    {
        foreach (var r in _effects.Storms)
        {
            if (r.InUse == 0 || r.Kind != 4)
            {
                continue;
            }

            int bursting = _client.FrameCount(BombSet);
            int drifting = _client.FrameCount(0);
            int steps = Steps(r);
            if (steps == 0)
            {
                continue;
            }

            // Only the first 32 pieces are stepped. Piece 0 uses the burst set's count, the others
            // set 0's.
            for (int i = 0; i < 32; i++)
            {
                var p = r.Pieces[i];
                if ((p.Flags & 1) != 0)
                {
                    p.Frame = (p.Frame + steps) % (i == 0 ? bursting : drifting);
                }
            }
        }
    }

    private int Steps(StormRecord r)
    {
        // Time owed builds up across frames. For example, a timer of 0.04 plus a frame of 0.05
        // gives 0.09, and 0.09 × 16 = 1.44, which makes 1 step and leaves 0.09 − 0.0625 = 0.0275
        // for next time.
        double seconds = (double)_effects.FrameSeconds + (double)r.FrameTimer;
        r.FrameTimer = (float)seconds;
        // Floored first, so a part step waits in the timer rather than rounding up.
        int steps = X87.Chop(X87.Floor(seconds * FramesPerSecond));
        if (steps != 0)
        {
            r.FrameTimer = (float)(r.FrameTimer - (steps * FrameTime));
        }

        return steps;
    }

    /// <summary>
    /// Which flame set a live effect's pieces turn through, if any.
    /// </summary>
    private static int? FlameSetOf(int kind) => kind switch
    {
        24 => 1,
        25 or 69 or 71 => 0,
        67 or 68 => 2,
        96 => 93,
        _ => null,
    };
}
