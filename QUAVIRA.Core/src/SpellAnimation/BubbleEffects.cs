/*
 * Spawns and moves sets of 32 rising bubbles held in the shared effect table. Create claims a free
 * set, scatters each bubble around a point, and keeps only those whose water depth passes the
 * check against 1, giving each a life equal to that depth. Animate lifts each live bubble by a
 * whole-step rise per frame, takes the same amount from its life, wobbles it sideways, and frees
 * the set once no bubble was alive at the start of a frame. Depth comes from an upward ray inside
 * an area, or from the water tile's surface outside one.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// Bubbles rising through water.
/// </summary>
public sealed class BubbleEffects
{
    /// <summary>
    /// How far above a bubble the upward ray is cast when looking for the water's top inside an
    /// area.
    /// </summary>
    private const float AirReach = 4096f;
    private const int Spread = 0x100;
    private const int HalfSpread = 0x80;
    private const int Depth = 0x200;
    private const double SameLimit = 0.001;

    private readonly EffectTable _effects;
    private readonly IEffectPoolSeams _seams;

    public BubbleEffects(EffectTable effects, IEffectPoolSeams seams)
    {
        _effects = effects;
        _seams = seams;
    }

    /// <summary>
    /// One bubble set, or <c>-1</c> when none is free.
    /// </summary>
    public int Create(Vec3 at)
    {
        var area = _seams.Areas.AreaAt(at);
        if (area == -1)
        {
            area = _seams.Areas.AreaBoundsAt(at);
        }

        // The first set with InUse 0 is claimed. It stays claimed even if all 32 bubbles are
        // rejected below, and Animate frees it on its next call.
        var set = Array.FindIndex(_effects.Bubbles, static s => s.InUse == 0);
        if (set < 0)
        {
            return -1;
        }

        var bubbles = _effects.Bubbles[set];
        bubbles.InUse = 1;

        for (var i = 0; i < 32; i++)
        {
            var position = Spot(at);
            var depth = DepthAt(position, area);
            // Bubbles with too little water over them are left dead rather than spawned.
            if (!X87.BitsAbove(depth, 1f))
            {
                bubbles.Alive[i] = 0;
                continue;
            }

            bubbles.Places[i] = position;
            bubbles.Alive[i] = 1;
            bubbles.Life[i] = X87.Chop(depth);
            // Integer maths gives sizes 16 to 31 for remainders 0 to 99: a remainder of 0 gives
            // -800/100+24 = 16, and one of 99 gives 784/100+24 = 31.
            bubbles.Size[i] = (_seams.CrtRandom() % 100 * 16 - 800) / 100 + 24;
            bubbles.DriftX[i] = 8f;
            bubbles.DriftZ[i] = 8f;
        }

        return set;
    }

    /// <summary>A bubble's starting place around <paramref name="at"/>.</summary>
    private Vec3 Spot(Vec3 at)
    {
        float x, up;
        int z;
        // Remainders 5 to 9 take the box: x and z within -128..127 of the point, and up to 511
        // above it.
        if (_seams.CrtRandom() % 10 > 4)
        {
            x = (float)((_seams.CrtRandom() % Spread - HalfSpread) + (double)at.X);
            up = (float)(_seams.CrtRandom() % Depth + (double)at.Y);
            z = _seams.CrtRandom() % Spread - HalfSpread;
        }
        else
        {
            // Otherwise the bubble drops 0..511 below, and its sideways spread narrows with the
            // drop: fallen 0 gives width 512 and offsets -128..127, while fallen 500 gives width
            // 12 and offsets -3..2.
            var fallen = _seams.CrtRandom() % Depth;
            var width = Depth - fallen;
            var third = width / 4;
            var across = _seams.CrtRandom() % width / 2 - third;
            up = (float)(at.Y - (double)fallen);
            x = (float)(across + (double)at.X);
            z = _seams.CrtRandom() % width / 2 - third;
        }

        return new Vec3(x, up, (float)(z + (double)at.Z));
    }

    /// <summary>
    /// The height of the water over a place: up to the first hit inside an area,
    /// up to the tile's surface outside one.
    /// </summary>
    private float DepthAt(Vec3 p, int area)
    {
        if (area != -1)
        {
            return DepthBelow(p);
        }

        // No water tile means depth 0, which Create rejects.
        return _seams.WaterTile(p, out var surface) ? (float)(surface - p.Y) : 0f;
    }

    /// <summary>The height to the first hit within <see cref="AirReach"/> above.</summary>
    private float DepthBelow(Vec3 p)
    {
        var far = p;
        far.Y = (float)(p.Y + AirReach);
        _seams.AirHit(p, ref far);
        // A hit at the ray's own start, within 0.001 on every axis, counts as depth 0.
        return Same(p, far) ? 0f : (float)(far.Y - p.Y);
    }

    private static bool Same(Vec3 a, Vec3 b)
        => X87.BelowOrEqual(X87.Abs((double)a.X - b.X), SameLimit)
           && X87.BelowOrEqual(X87.Abs((double)a.Y - b.Y), SameLimit)
           && X87.BelowOrEqual(X87.Abs((double)a.Z - b.Z), SameLimit);

    /// <summary>One frame's movement.</summary>
    public void Animate(Effect e)
    {
        var bubbles = _effects.Bubbles[e.Extra];
        var done = true;

        for (var i = 0; i < 32; i++)
        {
            if (bubbles.Alive[i] == 0)
            {
                continue;
            }

            double ms = _effects.FrameMs;
            var p = bubbles.Places[i];
            // Whole steps: the rise shifted down ten bits, the drift divided by 1024.
            var rise = (float)((X87.Chop(ms * e.Speed) >> 10) + (double)p.Y);
            // Life falls by exactly the rise, so a bubble dies after climbing about the depth it
            // was given. With 16 ms and Speed 2048, both are 32768 >> 10 = 32.
            bubbles.Life[i] -= X87.Chop(ms * e.Speed) >> 10;
            // The integer division drops small drifts: DriftX 8 at 16 ms gives 128/1024 = 0, so
            // sideways movement needs at least 128 ms in a frame.
            var x = (float)(X87.Chop(bubbles.DriftX[i] * ms) / 1024 + (double)p.X);
            var z = (float)(X87.Chop(ms * bubbles.DriftZ[i]) / 1024 + (double)p.Z);
            bubbles.Places[i] = new Vec3(x, rise, z);
            done = false;

            // Remainders 8 and 9 flip the drift's sign, so each axis reverses independently.
            if (_seams.CrtRandom() % 10 > 7)
            {
                bubbles.DriftX[i] = -bubbles.DriftX[i];
            }
            if (_seams.CrtRandom() % 10 > 7)
            {
                bubbles.DriftZ[i] = -bubbles.DriftZ[i];
            }
            if (bubbles.Life[i] < 0)
            {
                bubbles.Alive[i] = 0;
            }
        }

        // done is cleared by any bubble alive at the loop's start, even one that dies this frame,
        // so the set is released one frame after its last bubble dies.
        if (done)
        {
            bubbles.InUse = 0;
            e.State = 2;
        }
        else
        {
            e.State = 0;
        }
    }
}
