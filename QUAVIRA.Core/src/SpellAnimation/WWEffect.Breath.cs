namespace QUAVIRA.Core.SpellAnimation;

using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

/// <summary>
/// The breath kinds' flames: pieces sent out along a sweeping arc that
/// turn back and fade once they meet something.
/// </summary>
public sealed class BreathFlames
{
    private readonly EffectTable _effects;
    private readonly GameRandom _random;
    private readonly IEffectSeams _seams;

    // Collision by value.
    private const int Solid = 4;
    private const int NoOne = -1;
    private const int NoModel = -2;

    // How fast the arc sweeps, in units a second, and the band it folds
    // back within.
    private const double SweepSpeed = 1024d;
    private const double SweepLow = -512d;
    private const float SweepHigh = 512f;
    private const float SweepFloor = -512f;

    // A flame's life as a share of the length of its way.
    private const double LifeShare = 0.75;

    // How fast a turned flame drifts, and how long it fades before it ends.
    private const double FadeSpeed = 1024d;
    private const float FadeEnd = 1.5f;

    // The jitter of a turned flame's bearing.
    private const int Spread = 1024;
    private const int HalfSpread = 512;
    private const int Rise = 512;

    public BreathFlames(EffectTable effects, GameRandom random, IEffectSeams seams)
    {
        _effects = effects;
        _random = random;
        _seams = seams;
    }

    /// <summary>
    /// Raises the flames due this frame, spaced along the way from the
    /// start to the current point of the sweep, each on a random frame of
    /// its kind's set.
    /// </summary>
    public void Create(StormRecord r)
    {
        // Flames due this frame. The sweep moves only on frames that make flames.
        int made = StormRain.PiecesDue(r, _effects.FrameSeconds);
        if (made == 0)
        {
            return;
        }
        MoveSweep(r);
        // The current point of the sweep lies off End along Across by Sweep.
        var tip = VectorMath.Sum(VectorMath.Scale(r.Across, r.Sweep), r.End);
        var stride = VectorMath.Delta(r.Start, tip);
        // A way 4000 long gives each flame a life of 3000.
        var life = (float)((float)VectorMath.Magnitude(stride) * LifeShare);
        var way = VectorMath.Normalized(stride);
        for (var i = 0; i < made; i++)
        {
            var p = r.FreePiece(0);
            if (p == null)
            {
                // Once pieces run out, the rest of this frame's flames are dropped.
                break;
            }
            // Direction first holds the offset from the start. Flame 2 with interval 0.05 and
            // speed 2000 sits 200 along. It is replaced by the unit way below.
            p.Direction = VectorMath.Scale(way, (float)((double)i * r.Interval * r.Speed));
            p.Position = VectorMath.Sum(p.Direction, r.Start);
            p.Speed = 0f;
            p.Previous = p.Position;
            var frames = _seams.FrameCount(SetOf(r.Kind));
            p.Frame = _random.Next(frames);
            if (p.Frame >= frames)
            {
                p.Frame = frames - 1;
            }
            p.Direction = way;
            p.Flags = 1;
            p.Life = life;
            p.Spell = r.Spell;
            p.Owner = r.Owner;
            p.Target = r.Target;
            r.Count++;
        }
    }

    // Steps the sweep one frame's worth either way, turning it around
    // when it leaves the band.
    private void MoveSweep(StormRecord r)
    {
        // At 0.05 s the sweep moves 51.2.
        var step = (float)(_effects.FrameSeconds * SweepSpeed);
        // SweepBack set means the sweep is moving toward the low edge.
        if (r.SweepBack != 0)
        {
            step = -step;
        }
        var swept = (double)r.Sweep + step;
        r.Sweep = (float)swept;
        if (!X87.Above(swept, SweepLow))
        {
            r.Sweep = (float)(SweepLow - r.Sweep + r.Sweep);
            r.SweepBack = 0;
            if (X87.BitsAbove(r.Sweep, SweepHigh))
            {
                r.Sweep = SweepHigh;
            }
        }
        else if (!X87.BitsBelow(r.Sweep, SweepHigh))
        {
            var fall = r.Sweep - (r.Sweep + SweepLow);
            r.SweepBack = 1;
            r.Sweep = (float)fall;
            if (!X87.AboveOrEqual(fall, SweepLow))
            {
                r.Sweep = SweepFloor;
            }
        }
    }

    /// <summary>
    /// Moves each live flame. One that meets a creature builds up its
    /// spell on it; a flame that met something turns back and fades until
    /// it ends. Returns whether any flame was alive.
    /// </summary>
    public bool Handle(StormRecord r)
    {
        bool any;
        switch (r.Kind)
        {
        case 24:
        case 25:
        case 67:
            break;
        default:
            return false;
        }
        any = false;
        // Every piece is a flame here, including piece 0.
        foreach (var part in r.Pieces)
        {
            if ((part.Flags & 1) != 0)
            {
                any = true;
                var poured = false;
                if ((part.Flags & 8) != 0)
                {
                    Drift(part, _effects.FrameSeconds);
                }
                else if ((part.Flags & 4) == 0)
                {
                    Fly(r, part);
                    // True only on a frame the flame flew, so the build-up happens once, on the
                    // frame it meets something.
                    poured = true;
                }
                // Only a creature target, index 0 or above, gets the build-up.
                if (poured && (part.Flags & 4) != 0 && part.Spell != -1 && part.Target >= 0)
                {
                    if (_effects.Authority)
                    {
                        _seams.AccumulateSpell(part.Spell, part.Owner, part.Target, part.Position, r.Interval, r.Duration);
                    }
                    part.Spell = -1;
                }
                End(r, part);
            }
        }
        return any;
    }

    // Moves a fading flame along its bearing and counts its fade time.
    public static void Drift(StormPiece p, float seconds)
    {
        p.Previous = p.Position;
        p.Speed = (float)(seconds + (double)p.Speed);
        p.Position = VectorMath.Sum(p.Position, VectorMath.Scale(p.Direction, (float)(seconds * FadeSpeed)));
    }

    private void Fly(StormRecord r, StormPiece p)
    {
        p.Previous = p.Position;
        var distance = (float)((double)r.Speed * _effects.FrameSeconds);
        p.Position = VectorMath.Sum(p.Position, VectorMath.Scale(p.Direction, distance));
        // For a flying flame, Speed adds up the distance it has covered.
        p.Speed = (float)(p.Speed + (double)distance);
        var through = p.Position;
        var met = _seams.ModelHit(null, p.Previous, ref through, p.Owner, p.Target, 0, out _);
        if (met != -1)
        {
            p.Target = met == NoModel ? NoOne : met;
            p.Flags |= 4;
            return;
        }
        // Inside the level only the level stops it; outside, the terrain
        // and tree walls do as well.
        if (LevelAreaLookup.AreaOrBoundsAt(_seams.Areas, p.Position) != -1)
        {
            LineHit(p);
            return;
        }
        // This sets the stop flag without returning, so the tree wall and level tests still run.
        if (X87.Above(_seams.TerrainBase(p.Position, false).Y, p.Position.Y))
        {
            p.Flags |= 4;
        }
        if (_seams.TreeWall(p.Position))
        {
            p.Flags |= 4;
            return;
        }
        LineHit(p);
    }

    // Solid level stops the flame and drops its target.
    private void LineHit(StormPiece p)
    {
        if ((_seams.LevelHit(p.Previous, ref p.Position) & Solid) != 0)
        {
            p.Target = NoOne;
            p.Flags |= 4;
        }
    }

    private void End(StormRecord r, StormPiece p)
    {
        if ((p.Flags & 4) != 0)
        {
            p.Direction = TurnBack(p.Direction);
            // Flag 4 becomes 8 and Speed restarts at zero, so Speed now counts fade seconds. After
            // 1.5 s the flame ends.
            p.Flags = (p.Flags & ~4) | 8;
            p.Speed = 0f;
        }
        else if ((p.Flags & 8) != 0 && !X87.BitsBelow(p.Speed, FadeEnd))
        {
            p.Flags = 0;
            r.Count--;
        }
    }

    /// <summary>
    /// Turns a bearing back toward where it came from, jittered so the
    /// flames fan out, and tilted upward.
    /// </summary>
    public Vec3 TurnBack(Vec3 way)
    {
        var back = VectorMath.Negated(way);
        // The reversed bearing is a unit vector, so jitter in the hundreds outweighs it before
        // normalising.
        var across = (float)(_random.Next(Spread) - HalfSpread + (double)back.X);
        var up = (float)(_random.Next(Rise) + (double)back.Y);
        var along = (float)(_random.Next(Spread) - HalfSpread + (double)back.Z);
        return VectorMath.Normalized(new Vec3(across, up, along));
    }

    /// <summary>
    /// Kind 24 uses set 1, kind 25 uses set 0, and every other kind uses set 2.
    /// </summary>
    private static int SetOf(int kind) => kind switch
    {
        24 => 1,
        25 => 0,
        _ => 2,
    };
}
