/*
 * Runs a storm record as a flame cloud. Create adds this frame's due pieces scattered over a disk
 * around the record's centre, first stepping that centre toward End until it arrives. Handle
 * applies the radial spell at End and ages the pieces. Pieces burn while Life climbs to 1.5
 * seconds, then turn fading and are cleared once Speed is no longer below 1.5, each clear undoing
 * the Count increment Create made. The disk's width grows with the record's age, so early pieces
 * gather near the centre.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// The cloud of flames that drifts to its aimed place and burns there.
/// </summary>
public sealed class CloudFlames
{
    private const int Turn = 1023;
    private const int Heights = 400;
    private const float FullSpread = 1f;
    private const float FullSpreadAge = 3f;
    /// <summary>
    /// About one third, so the spread reaches 1 at FullSpreadAge. The disk width is spread times
    /// SpreadScale: age 1.5 gives 0.5 and a width of 600.
    /// </summary>
    private const double SpreadGrowth = 0.3333333432674408;
    private const double SpreadScale = 1200.0;
    private const double DriftSpeed = 4096.0;
    private const double ArrivedWithin = 1024.0;
    private const double Highest = 200.0;
    private const float FadeTime = 1.5f;

    private readonly EffectTable _effects;
    private readonly StormAiming _aiming;
    private readonly EffectSteering _steering;
    private readonly GameRandom _random;
    private readonly TrigTables _trig;
    private readonly IEffectSeams _seams;

    public CloudFlames(EffectTable effects, StormAiming aiming, EffectSteering steering, GameRandom random, TrigTables trig, IEffectSeams seams)
    {
        _effects = effects;
        _aiming = aiming;
        _steering = steering;
        _random = random;
        _trig = trig;
        _seams = seams;
    }

    /// <summary>The flames due this frame.</summary>
    public void Create(StormRecord r)
    {
        var due = StormRain.PiecesDue(r, _effects.FrameSeconds);
        if (due == 0)
        {
            return;
        }

        float spread = Spread(r);
        // Once Arrived is set, the centre stays where Drift last left it.
        if (r.Arrived == 0)
        {
            Drift(r);
        }

        var centre = r.Centre;
        float width = (float)(spread * SpreadScale);
        for (var i = 0; i < due; i++)
        {
            // When the record runs out of free pieces, the rest of this frame's due count is
            // dropped.
            var piece = r.FreePiece(0);
            if (piece is null)
            {
                return;
            }

            // A random place in a disk around the centre, within 200 above or below it.
            var aim = _random.Next(Turn);
            var radius = _random.Next(X87.Chop(width));
            var start = VectorMath.Sum(centre, VectorMath.Scale(new Vec3(_trig.Sine(aim), 0f, _trig.Cosine(aim)), radius));
            start.Y = (float)(Highest - _random.Next(Heights) + start.Y);

            Vec3 up = new(0f, 1f, 0f);
            // This first use of Direction offsets piece i upward by i * Interval * Speed, so
            // pieces spawned together start staggered as if earlier ones had already risen.
            // Direction is reset to a unit up vector further down.
            piece.Direction = VectorMath.Scale(up, (float)((double)i * r.Interval * r.Speed));
            piece.Position = VectorMath.Sum(piece.Direction, start);
            piece.Previous = piece.Position;
            // The "Father Thabet" frame set.
            var set = SetOf(r.Kind);
            // A kind with no frame set ends creation for this frame.
            if (set is null)
            {
                return;
            }
            var frames = _seams.FrameCount(set.Value);
            piece.Frame = _random.Next(frames);
            // Clamps the random frame to the last valid index.
            if (piece.Frame >= frames)
            {
                piece.Frame = frames - 1;
            }
            piece.Direction = up;
            piece.Life = 0f;
            piece.Speed = 0f;
            piece.Flags = StormPiece.Alive;
            piece.Spell = r.Spell;
            piece.Owner = r.Owner;
            piece.Target = r.Target;
            // Handle decrements this when a piece is cleared.
            r.Count++;
        }
    }

    /// <summary>Widens for the first three seconds.</summary>
    private static float Spread(StormRecord r)
    {
        // At three seconds or more the spread is full. Before that it grows linearly, and a
        // negative result yields 0.
        if (!X87.BitsBelow(r.Age, FullSpreadAge))
        {
            return FullSpread;
        }

        var grown = (float)(r.Age * SpreadGrowth);
        return X87.Above(0.0, grown) ? 0f : grown;
    }

    /// <summary>Marches it toward the aimed place, pausing on arrival.</summary>
    private void Drift(StormRecord r)
    {
        // The aiming call runs first, so the distance and the step use the record as it leaves it.
        _aiming.Cloud(r);
        var delta = VectorMath.Delta(r.Centre, r.End);
        // Within 1024 of End the cloud is marked arrived and moved onto End, which stops later
        // Create calls from drifting it.
        if (X87.Below(VectorMath.Magnitude(delta), ArrivedWithin))
        {
            r.Arrived = 1;
            r.Centre = OnEnd(r);
        }

        if (VectorMath.IsAboutZero(delta))
        {
            r.Centre = OnEnd(r);
            return;
        }

        // The step is DriftSpeed per second along the unit direction: 0.05 s gives 204.8 units.
        var step = VectorMath.Scale(VectorMath.Normalized(delta), (float)(_effects.FrameSeconds * DriftSpeed));
        r.Centre = VectorMath.Sum(step, r.Centre);
    }

    private static Vec3 OnEnd(StormRecord r)
    {
        return new Vec3(X87.LoadStore(r.End.X), r.End.Y, X87.LoadStore(r.End.Z));
    }

    /// <summary>
    /// One frame of the spell on those around and of its pieces; whether any piece
    /// is still active.
    /// </summary>
    public bool Handle(StormRecord r)
    {
        // The radial spell is applied every frame the record is handled, whether or not any piece
        // is alive.
        _steering.RadialSpell(r.Owner, r.Spell, r.End, r.Duration, _effects.Authority);

        var any = false;
        foreach (var piece in r.Pieces)
        {
            if ((piece.Flags & StormPiece.Alive) != 0)
            {
                any = true;
                if ((piece.Flags & StormPiece.Fading) != 0)
                {
                    BreathFlames.Drift(piece, _effects.FrameSeconds);
                    // While fading, Speed serves as the fade clock. Once it is no longer below
                    // FadeTime, the piece is cleared and the count falls.
                    if (!X87.BitsBelow(piece.Speed, FadeTime))
                    {
                        piece.Flags = 0;
                        r.Count--;
                    }
                }
                else
                {
                    // Burning pieces age by the frame time. At 1.5 seconds they start fading, with
                    // Speed reset to zero.
                    piece.Life = (float)(_effects.FrameSeconds + piece.Life);
                    if (!X87.BitsBelow(piece.Life, FadeTime))
                    {
                        piece.Speed = 0f;
                        piece.Flags |= StormPiece.Fading;
                    }
                }
            }
        }

        // True while any piece began this frame alive, including one cleared during it.
        return any;
    }

    /// <summary>The frame set per old spell number 0x45/0x44/0x60.</summary>
    private static int? SetOf(int kind) => kind switch
    {
        (int)EffectType.FatherThabetCloud => 0,
        (int)EffectType.FatherThabetFlame => 2,
        (int)EffectType.FatherThabetLight => 93,
        _ => null,
    };
}
