namespace QUAVIRA.Core.SpellAnimation;

using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;

/// <summary>
/// Balls and bombs in flight: the leading piece of a record flies, meets
/// level, water, terrain or models, and lands its spell with a burst, while
/// the other pieces make a rising trail behind it.
/// </summary>
public sealed class BallFlights
{
    private readonly EffectTable _effects;
    private readonly QUAVIRA.Core.Creatures.CreatureTable _creatures;
    private readonly StormAiming _aiming;
    private readonly StormMaking _making;
    private readonly GameRandom _random;
    private readonly IEffectSeams _seams;

    // Collision by value.
    private const int Solid = 4;
    private const int NoOne = -1;
    private const int NoModel = -2;

    // The effects started where a ball or bomb lands.
    private const int FireBurst = 38;
    private const int IceBurst = 65;
    private const int RockBurst = 64;

    // How a bomb falls and slows.
    private const double FallScale = 100d;
    private const double SpeedScale = 2d;

    // The ring a bomb leaves where it lands.
    private const int RingKind = 71;
    private const float RingSpeed = 4096f;
    private const float RingTime = 2f;

    // Trail pieces: ten a second, each rising for a second and a half and
    // shrinking as it goes.
    private const double TrailRate = 10d;
    private const double TrailTime = 0.10000000149011612;
    private const double FrozenBack = 256d;
    private const float BallRise = 64f;
    private const float BombRise = 1024f;
    private const float TrailLife = 1.5f;
    private const double SizeShare = 0.6666666865348816;

    // Where a bomb comes to rest: the middle of a creature, or a step up
    // from the level below it.
    private const double HalfHeight = 0.5;
    private const double Down = -1024d;
    private const double Up = 1024d;

    public BallFlights(EffectTable effects, QUAVIRA.Core.Creatures.CreatureTable creatures, StormAiming aiming, StormMaking making, GameRandom random, IEffectSeams seams)
    {
        _effects = effects;
        _creatures = creatures;
        _aiming = aiming;
        _making = making;
        _random = random;
        _seams = seams;
    }

    /// <summary>
    /// Moves a ball record: the ball flies and lands when it meets
    /// something, else it leaves a trail. Returns whether anything of the
    /// record is still alive.
    /// </summary>
    public bool Ball(StormRecord r)
    {
        // Only kinds 0, 8, 73, 74 and 77 fly as balls. Any other record returns false untouched,
        // so it reads as dead.
        switch (r.Kind)
        {
        case 0:
        case 8:
        case 73:
        case 74:
        case 77:
            break;
        default:
            return false;
        }
        // Piece 0 is always the ball. Pieces 1 to 31 are its trail, which is the range Trail
        // walks.
        var ball = r.Pieces[0];
        var live = false;
        if ((ball.Flags & 1) != 0)
        {
            live = true;
            // Taken before FlyBall so that landing runs once, only on the frame the stop flag 4
            // first appears.
            var flying = (ball.Flags & 4) == 0;
            if (flying)
            {
                FlyBall(r, ball);
            }
            else
            {
                // A ball that is already stopped only casts its light. It is cleared below without
                // landing again.
                _seams.Light(ball.Position);
            }
            if (flying && (ball.Flags & 4) != 0)
            {
                LandBall(r, ball);
            }
            // Clearing the ball lowers the count by one. The trail pieces still keep the record
            // alive until they fade.
            if ((ball.Flags & 4) != 0)
            {
                ball.Flags = 0;
                r.Count--;
            }
            else
            {
                BallTrail(r);
            }
        }
        // The non-short-circuit | makes Trail run every call, even after the ball is gone.
        return Trail(r) | live;
    }

    private void FlyBall(StormRecord r, StormPiece p)
    {
        p.Previous = p.Position;
        // Distance per frame is speed times frame seconds. For example, 2048 at 0.05 s moves 102.4
        // along Forward.
        p.Position = VectorMath.Sum(p.Position, VectorMath.Scale(r.Forward, (float)((double)p.Speed * _effects.FrameSeconds)));
        // Inside a level area only the level can stop the ball. Outside it, terrain and tree walls
        // can too.
        if (LevelAreaLookup.AreaOrBoundsAt(_seams.Areas, p.Position) != -1)
        {
            MeetLevel(r, p);
        }
        else
        {
            // This sets the stop flag without returning, so the level test below still runs unless
            // a tree wall stops the ball.
            if (X87.Above(_seams.TerrainBase(p.Position, false).Y, p.Position.Y))
            {
                p.Flags |= 4;
            }
            if (_seams.TreeWall(p.Position))
            {
                p.Flags |= 4;
            }
            else
            {
                MeetLevel(r, p);
            }
        }
        // The model test works on a copy, so Position stays where the flight and level tests left
        // it.
        var through = p.Position;
        var met = _seams.ModelHit(null, p.Previous, ref through, p.Owner, p.Target, 0, out _);
        if (met == -1)
        {
            _seams.Light(p.Position);
            return;
        }
        // -1 means no model was met. -2 is a model with no creature, stored as no target so the
        // spell lands untargeted.
        p.Target = met == NoModel ? NoOne : met;
        p.Flags |= 4;
    }

    // Solid level stops the piece; for kinds that react to liquid, water
    // stops it too and marks it as fallen in.
    private void MeetLevel(StormRecord r, StormPiece p)
    {
        // Only the solid bit of the level result counts.
        var hit = _seams.LevelHit(p.Previous, ref p.Position) & Solid;
        if (EffectSteering.ReactsToLiquid(r.Kind) && _seams.IsLiquid(p.Position))
        {
            hit |= _seams.WaterHit(p.Previous, ref p.Position) & Solid;
            if (hit != 0)
            {
                // Flag 16 marks a piece fallen into water. LandBall then splashes and drops the
                // spell instead of landing it.
                p.Flags |= 16;
            }
        }
        if (hit != 0)
        {
            p.Flags |= 4;
        }
    }

    private void LandBall(StormRecord r, StormPiece p)
    {
        if ((p.Flags & 16) != 0)
        {
            p.Spell = -1;
            _seams.Splash(p.Position);
            return;
        }
        LandSpell(p);
        switch (r.Kind)
        {
        case 8:
        case 73:
            // Bursts go at Previous, the last point before the stop, not at the stopped Position.
            Explode(IceBurst, p.Previous);
            break;
        case 74:
        case 77:
            Explode(RockBurst, p.Previous);
            break;
        case 0:
            Explode(FireBurst, p.Previous);
            _seams.Emit(FireSparks, p.Previous, default);
            break;
        }
    }

    /// <summary>
    /// Moves a bomb record: the bomb falls along its arc, bounces off the
    /// level, and when it meets something or its time is up it lands its
    /// spell with a burst and a ring. Returns whether anything of the
    /// record is still alive.
    /// </summary>
    public bool Bomb(StormRecord r)
    {
        if (r.Kind != 4)
        {
            return false;
        }
        var bomb = r.Pieces[0];
        var live = false;
        if ((bomb.Flags & 1) != 0)
        {
            live = true;
            var flying = (bomb.Flags & 4) == 0;
            if (flying)
            {
                FlyBomb(r, bomb);
            }
            if (flying && (bomb.Flags & 4) != 0)
            {
                // The spell lands at the stopped point, before SetBase raises it. The burst,
                // sparks and ring use the raised point.
                LandSpell(bomb);
                bomb.Position = SetBase(bomb.Position, bomb.Target);
                Explode(FireBurst, bomb.Position);
                _seams.Emit(BombSparks, bomb.Position, default);
                _making.NewRing(RingKind, bomb.Position, RingSpeed, RingTime);
            }
            if ((bomb.Flags & 4) != 0)
            {
                bomb.Flags = 0;
                r.Count--;
            }
            else
            {
                BombTrail(r);
            }
        }
        return Trail(r) | live;
    }

    private void FlyBomb(StormRecord r, StormPiece p)
    {
        var seconds = _effects.FrameSeconds;
        p.Previous = p.Position;
        // For a bomb, Life holds its forward pace and Speed the seconds it has fallen since the
        // last bounce.
        var step = VectorMath.Scale(p.Direction, (float)((double)p.Life * seconds));
        // The drop grows with the square of fall time. At 0.5 s fallen and a 0.05 s frame it is
        // gravity × 100 × 0.25 × 0.05, or gravity × 1.25.
        var fall = _effects.Gravity * FallScale * p.Speed * p.Speed * seconds;
        var ahead = VectorMath.Sum(p.Position, step);
        p.Speed = (float)((double)seconds + p.Speed);
        ahead.Y = (float)(ahead.Y - fall);
        p.Position = ahead;
        // The share of the duration still left runs from 1 at the start to 0 at the end.
        var left = (float)(1d - (double)r.Age / r.Duration);
        // Twice the record's speed scaled by what is left, capped at that speed. The pace holds
        // full for the first half, then falls linearly. With speed 1000 at three quarters of the
        // way through, left is 0.25 and pace is 500.
        var pace = (double)r.Speed * left * 2d;
        p.Life = X87.Above(pace, r.Speed) ? r.Speed : (float)pace;
        var through = p.Position;
        var met = _seams.ModelHit(null, p.Previous, ref through, p.Owner, p.Target, 0, out _);
        if (met != -1)
        {
            p.Target = met == NoModel ? NoOne : met;
            p.Flags |= 4;
            return;
        }
        // When time runs out without a model, the bomb lands with no target.
        if (!X87.Below(r.Age, r.Duration))
        {
            p.Target = NoOne;
            p.Flags |= 4;
            return;
        }
        // Taken before the sliding level test, which may move Position.
        var open = LevelAreaLookup.AreaOrBoundsAt(_seams.Areas, p.Position) == -1;
        var bounced = (_seams.LevelHitSliding(p.Previous, ref p.Position) & Solid) != 0;
        if (open)
        {
            // Outside the level the bomb is set onto the terrain every frame.
            p.Position = _seams.TerrainBase(p.Position, false);
        }
        if (!bounced)
        {
            return;
        }
        _aiming.Breath(r);
        var away = VectorMath.Normalized(VectorMath.Delta(p.Position, r.End));
        // Early bounces tilt up by nearly 1 and late ones by almost nothing. Speed goes to zero so
        // the fall starts afresh.
        away.Y = (float)((double)away.Y + left);
        p.Direction = VectorMath.Normalized(away);
        p.Speed = 0f;
    }

    /// <summary>
    /// Where a landed bomb bursts: the middle of the creature it struck,
    /// or else a step above the level under it and never below the
    /// terrain step outside the level.
    /// </summary>
    public Vec3 SetBase(Vec3 at, int target)
    {
        // A freed creature slot is handled like no target and goes to the level test.
        if (target >= 0 && _creatures[target].InUse != 0)
        {
            var body = _creatures[target];
            var middle = at;
            // The burst sits at half the height above the body's base. Height 2048 at Y 100 gives
            // 1124.
            middle.Y = (float)(body.Height * HalfHeight + body.Position.Y);
            return middle;
        }
        var below = at;
        // Probe 1024 down. If that meets solid level, rest 1024 above where the probe stopped.
        below.Y = (float)(at.Y + Down);
        if ((_seams.LevelHit(at, ref below) & Solid) != 0)
        {
            at.Y = (float)(below.Y + Up);
        }
        if (LevelAreaLookup.AreaOrBoundsAt(_seams.Areas, at) == -1)
        {
            var floor = (float)(_seams.TerrainBase(at, true).Y + Up);
            if (X87.Below(at.Y, floor))
            {
                at.Y = floor;
            }
        }
        return at;
    }

    private void BallTrail(StormRecord r)
    {
        // The kinds that burst as ice use set 1, those that burst as rock use set 2, and the rest
        // use set 88.
        var set = r.Kind switch
        {
            8 or 73 => 1,
            74 or 77 => 2,
            _ => 88,
        };
        var frames = _seams.FrameCount(set);
        // Only kind 8 lays its trail a further 256 back.
        MakeTrail(r, frames, BallRise, r.Kind == 8 ? FrozenBack : 0d);
    }

    private void BombTrail(StormRecord r)
    {
        MakeTrail(r, _seams.FrameCount(0), BombRise, 0d);
    }

    // Lays the trail pieces due this frame behind the leading piece,
    // spaced along the way it came.
    private void MakeTrail(StormRecord r, int frames, float rise, double further)
    {
        // The timer gathers frame time. Each whole tenth of a second makes one piece and the
        // remainder carries over. For example, 0.25 makes 2 pieces and keeps about 0.05.
        var timer = (double)_effects.FrameSeconds + r.Timer;
        r.Timer = (float)timer;
        var due = X87.Chop(X87.Floor(timer * TrailRate));
        if (due == 0)
        {
            return;
        }
        r.Timer = (float)(r.Timer - due * TrailTime);
        var lead = r.Pieces[0];
        for (var i = 0; i < due; i++)
        {
            // With no free piece, that piece is skipped, but its time is already spent.
            var puff = r.FreePiece(1);
            if (puff == null)
            {
                continue;
            }
            var back = VectorMath.Normalized(VectorMath.Delta(lead.Position, lead.Previous));
            // Spacing follows the lead's Life. With Life 1000, piece 2 sits 200 back.
            var along = (float)(i * TrailTime * lead.Life);
            if (further != 0d)
            {
                along = (float)(along + further);
            }
            puff.Position = VectorMath.Sum(lead.Position, VectorMath.Scale(back, along));
            puff.Size = 1f;
            puff.Speed = rise;
            puff.Flags = 1;
            // Keeps the frame below the set's count.
            puff.Frame = _random.Next(frames);
            if (puff.Frame >= frames)
            {
                puff.Frame = frames - 1;
            }
            puff.Direction = new Vec3(0f, 1f, 0f);
            puff.Life = TrailLife;
        }
    }

    /// <summary>
    /// Raises and shrinks each live trail piece, ending those whose life
    /// is spent. Returns whether any trail piece was alive.
    /// </summary>
    public bool Trail(StormRecord r)
    {
        var any = false;
        var seconds = _effects.FrameSeconds;
        // Assumes every record has 32 pieces.
        for (var i = 1; i < 32; i++)
        {
            var puff = r.Pieces[i];
            if ((puff.Flags & 1) != 0)
            {
                any = true;
                var rise = (double)puff.Speed * seconds;
                puff.Life = (float)((double)puff.Life - seconds);
                var up = puff.Position;
                up.Y = (float)(rise + puff.Position.Y);
                puff.Position = up;
                // Clamping to zero lets the exact-zero test below end the piece.
                if (X87.Above(0d, puff.Life))
                {
                    puff.Life = 0f;
                }
                // Size is two thirds of life left. A new piece's 1.5 gives 1, matching the size it
                // started at.
                puff.Size = (float)(puff.Life * SizeShare);
                if (puff.Life == 0f)
                {
                    puff.Flags = 0;
                    r.Count--;
                }
            }
        }
        return any;
    }

    private void LandSpell(StormPiece p)
    {
        if (p.Spell == -1)
        {
            return;
        }
        // Only the authority lands the spell. Every peer clears it, so it is never landed twice.
        if (_effects.Authority)
        {
            _seams.LandSpell(p.Spell, p.Owner, p.Target, p.Position);
        }
        p.Spell = -1;
    }

    private void Explode(int kind, Vec3 at)
    {
        _seams.StartEffect(kind, at, at, -1, -1, -1, 0);
    }

    private static readonly EmitterStart FireSparks = new(18, 74, -1, -1, EmitterFlags.None, 1f);
    private static readonly EmitterStart BombSparks = new(8, -1, -1, -1, EmitterFlags.None, 1f);
}
