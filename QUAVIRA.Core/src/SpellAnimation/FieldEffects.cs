using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// The fire walls, the dropped fire, the swarm of fire flies, a pixie's
/// ring, and a vortex.
/// </summary>
public sealed class FieldEffects
{
    private EffectTable effects;
    private CreatureTable creatures;
    private ObjectWorld world;
    private EffectSteering steering;
    private GameRandom random;
    private TrigTables trig;
    private IEffectSeams seams;

    private const int EmitterMove = 1;
    private const int EmitterStop = 4;
    private const float GroundLift = 196f;
    private const int WallReach = 2048;
    private const int WallSide = 32;
    private const int WallPieces = 16;
    private const double QuarterTurnBack = -1.570795;
    private const double CurveScale = 0.636620310097753;
    private const double CurveTop = 1.1;
    private const float PieceStep = 0.19634938f;
    private const float LowestFire = 0.2f;
    private const float WallStrength = 30f;
    private const float DropStrength = 15f;
    private const float SwarmStrength = 1f;
    private const int SwarmStingMs = 1000;
    private const int SwarmSettleMs = 4000;
    private const int SwarmMargin = 513;
    private const float PixieHeight = 2048f;
    private const float PixieRadius = 256f;
    private const float PixieSpeed = 500f;
    private const float PixieTime = 10f;
    private const int PixieSteps = 1023;
    private const double TwoPi = 6.28;
    private const double StepToTurn = 0.0009765625;
    private const float VortexLife = 10f;
    private const float VortexStrikesAfter = 0.75f;
    private const float VortexFade = 2f;
    private const float VortexFrameRate = 60f;
    private const float VortexTopRise = 320f;
    private const float VortexStrength = 1f;
    private const double FadeShare = 0.5;
    private const double FadeLevels = 8d;
    private const double SwingStepsPerSecond = 512d;
    private const double SwingReach = 400d;
    private const double MsToSeconds = 0.001;
    private const int EmitterFade = 16;
    private const float FarBelow = -327670f;

    public FieldEffects(
        EffectTable effects,
        CreatureTable creatures,
        ObjectWorld world,
        EffectSteering steering,
        GameRandom random,
        TrigTables trig,
        IEffectSeams seams)
    {
        this.effects = effects;
        this.creatures = creatures;
        this.world = world;
        this.steering = steering;
        this.random = random;
        this.trig = trig;
        this.seams = seams;
    }

    /// <summary>
    /// A wall of fires. When its time runs out, the wall's emitters are
    /// stopped and the effect retires; the first tick takes a free wall
    /// slot and lays the fires, every later tick burns under each fire.
    /// </summary>
    public void FireWall(Effect e, bool authority)
    {
        FireWallGroup? group = null;
        e.Length -= effects.FrameSeconds;

        // Retires only once the time is below zero. The tick still runs on, but with the slot's
        // Count at 0 the burn loop below then runs no times.
        if (X87.Above(0d, e.Length))
        {
            if (e.Aux0 != -1)
            {
                group = effects.FireWalls[e.Aux0];
                for (int i = 0; i < group.Count; i++)
                {
                    seams.UpdateEmitter(
                        group.Emitters![i],
                        EmitterStop,
                        default(Vec3),
                        default(Vec3));
                }

                // A Count of 0 marks the slot free, so the first-tick search below can hand it to
                // another wall.
                group.Count = 0;
            }

            e.State = 2;
        }

        // Frame 0 marks the first tick. If no slot is free, Frame stays 0 and the next tick
        // searches again.
        if (e.Frame == 0)
        {
            // First tick: take a free wall slot and lay the fires down.
            for (int i = 0; i < 32; i++)
            {
                if (effects.FireWalls[i].Count == 0)
                {
                    e.Aux0 = i;
                    group = effects.FireWalls[i];
                    break;
                }
            }

            if (group == null)
            {
                return;
            }

            SetFires(e, group);
            e.Frame = 1;
        }
        else
        {
            // Every later tick: burn under each fire of the wall.
            if (e.Aux0 == -1)
            {
                return;
            }

            FireWallGroup g = effects.FireWalls[e.Aux0];
            for (int i = 0; i < g.Count; i++)
            {
                if (e.Spell != -1)
                {
                    steering.RadialSpell(e.Owner, e.Spell, g.Places![i], WallStrength, authority);
                }
            }
        }
    }

    /// <summary>
    /// Lays the wall's fires on a half-circle across the effect's heading,
    /// alternating slightly to either side; the fires are lower near the
    /// two ends and full through the middle.
    /// </summary>
    private void SetFires(Effect e, FireWallGroup group)
    {
        // The first fire sits a quarter turn (π/2) back from the heading. Each later fire turns on
        // by π/16, so the fires span from heading − π/2 to heading + 3π/8.
        float angle = (float)
            (EffectSteering.RadianHeading(e.Direction) + QuarterTurnBack);

        int side = WallSide;
        // Fifteen fires, i from 1 to 15. The group's arrays must have room for them from index 0,
        // since a free slot starts at Count 0.
        for (int i = 1; i < WallPieces; i++)
        {
            // Out along the current angle, a little to one side.
            double reach = side + WallReach;
            Vec3 offset = new Vec3(
                (float)(X87.Cos(angle) * reach),
                0f,
                (float)(X87.Sin(angle) * reach));

            // Down to the ground, then a little above it.
            Vec3 place = seams.Ground.AdjustBase(
                VectorMath.Sum(e.Position, offset),
                GroundLift);

            // The height: a curve over the wall, low at the ends.
            double wobble = (i * 0.19634938240051270 + QuarterTurnBack)
                * CurveScale;
            // wobble = (i·π/16 − π/2)·2/π = i/8 − 1, running from −0.875 to 0.875, and height =
            // 1.1 − wobble². For example, i = 8 gives 1.1, clamped to 1, and i = 1 or 15 gives
            // about 0.334.
            float height = (float)(CurveTop - wobble * (float)wobble);
            if (X87.BitsAbove(height, 1f))
            {
                height = 1f;
            }

            if (X87.BitsBelow(height, LowestFire))
            {
                height = LowestFire;
            }

            int emitter = seams.Emit(
                FireEmitter with { Scale = height },
                place,
                default(Vec3));

            // Count is the next free index. It is raised only after both arrays are written.
            group.Emitters![group.Count] = emitter;
            group.Places![group.Count] = place;
            angle = (float)(angle + 0.19634938240051270);
            group.Count++;
            side = -side;
        }
    }

    /// <summary>
    /// Dropped fire: the first tick starts its emitter on the ground; later
    /// ticks burn around it until its time runs out, when the emitter is
    /// stopped and the effect retires.
    /// </summary>
    public void FireDrop(Effect e, bool authority)
    {
        e.Length -= effects.FrameSeconds;
        // Stops once the time is at or below zero, but never before the emitter has started in
        // Phase 0. The burn below still runs on this tick.
        if (!X87.Below(0d, e.Length) && e.Phase != 0)
        {
            seams.UpdateEmitter(e.Aux0, EmitterStop, default(Vec3), default(Vec3));
            // An Aux0 of 0 marks no emitter.
            e.Aux0 = 0;
            e.State = 2;
        }

        if (e.Phase == 0)
        {
            Vec3 place = seams.Ground.AdjustBase(e.Position, GroundLift);
            e.Aux0 = seams.Emit(DropEmitter, place, default(Vec3));
            e.Phase = 1;
        }
        else
        {
            if (e.Spell != -1)
            {
                steering.RadialSpell(e.Owner, e.Spell, e.Position, DropStrength, authority);
            }
        }
    }

    /// <summary>
    /// One fire fly. At first it flies on, stinging once its timer drops
    /// under a second, until it hits something or runs its length out;
    /// then it clings to the creature it landed on, stinging, until its
    /// hold runs out.
    /// </summary>
    public void Swarm(Effect e, bool authority)
    {
        if (e.Phase == 0)
        {
            // Word44 counts milliseconds down. The fly stings on every tick once it is under 1000.
            e.Word44 -= effects.FrameMs;
            bool sting = e.Word44 < SwarmStingMs;
            // Travel adds this tick's distance, frame ms × 0.001 × Speed. For example, 20 ms at
            // speed 500 adds 10.
            double frame = effects.FrameMs * MsToSeconds * e.Speed;
            e.Travel = (float)(frame + e.Travel);

            EffectSteering.Step(e);
            steering.TrackFromBody(e, 0f);

            // An Aux0 of 0 means no emitter yet, so the first flying tick starts one.
            if (e.Aux0 == 0)
            {
                e.Aux0 = seams.Emit(SwarmEmitter, e.Position, default(Vec3));
            }

            seams.UpdateEmitter(e.Aux0, EmitterMove, e.Position, default(Vec3));

            // A hit lands the fly through Settle, which switches it to the four-second hold.
            if (steering.MoveHit(e) != 0)
            {
                Settle(e);
            }

            // Looks one step ahead: if the next step would carry Travel past Length, the fly holds
            // now and keeps whatever target it has.
            if (!X87.AboveOrEqual(e.Length, effects.FrameMs * MsToSeconds * e.Speed + e.Travel))
            {
                e.Word44 = SwarmSettleMs;
                e.Phase = 1;
            }

            // sting was decided before this tick's landing, so it still applies on the landing
            // tick.
            if (sting && e.Spell != -1)
            {
                steering.RadialSpell(e.Owner, e.Spell, e.Position, SwarmStrength, authority);
            }
        }
        else if (e.Phase == 1)
        {
            // Hold the body it landed on until the hold runs out, then
            // stop the emitter and retire.
            if (e.Target >= 0 && creatures[e.Target].InUse != 0)
            {
                Creature creature = creatures[e.Target];

                // Onto the creature at three quarters of its height.
                float y = X87.LoadStore(creature.Position.Y);
                e.Position = new Vec3(
                    X87.LoadStore(creature.Position.X),
                    (float)(creature.Height * 0.75 + y),
                    X87.LoadStore(creature.Position.Z));
            }

            // Holds only while more than one frame's time is left. The last partial frame retires
            // instead.
            bool holding = effects.FrameMs < e.Word44;
            if (holding)
            {
                seams.UpdateEmitter(e.Aux0, EmitterMove, e.Position, default(Vec3));
                e.Word44 -= effects.FrameMs;
                if (e.Spell != -1)
                {
                    steering.RadialSpell(e.Owner, e.Spell, e.Position, SwarmStrength, authority);
                }
            }
            else
            {
                seams.UpdateEmitter(e.Aux0, EmitterStop, default(Vec3), default(Vec3));
                e.Aux0 = 0;
                // Clearing Spell keeps a retired fly from applying its spell again.
                e.Spell = -1;
                e.State = 2;
            }
        }
    }

    /// <summary>
    /// Lands a fire fly: it keeps its target only while that creature is in
    /// use and the fly is within the creature's radius and a margin of the
    /// creature's chest; then it holds for four seconds.
    /// </summary>
    private void Settle(Effect e)
    {
        int target = e.Target;
        if (target >= 0 && creatures[target].InUse != 0)
        {
            Creature creature = creatures[target];
            int radius = X87.Chop(world.CreatureObjects[target].ModelRadius);

            Vec3 middle = creature.Position;
            middle.Y = (float)(creature.Height * 0.75 + creature.Position.Y);

            // A fly farther than the model radius plus 513 from the point at three quarters of the
            // creature's height loses its target, but it still holds where it is.
            float far = radius + SwarmMargin;
            if (X87.Above(VectorMath.Magnitude(VectorMath.Delta(e.Position, middle)), far))
            {
                e.Target = -1;
            }
        }
        else
        {
            e.Target = -1;
        }

        // Every landing, with or without a target, holds for 4000 ms.
        e.Word44 = SwarmSettleMs;
        e.Phase = 1;
    }

    /// <summary>
    /// A pixie circling above a creature. It ends when the creature is
    /// gone; otherwise it turns on a ring around a point over the creature,
    /// lands its spell after a second and ends after ten.
    /// </summary>
    public void Pixie(Effect e, bool authority)
    {
        // A missing target ends the pixie at once, even on its first tick.
        if (e.Target < 0 || creatures[e.Target].InUse == 0)
        {
            End(e);
            return;
        }

        Creature creature = creatures[e.Target];

        // The ring's centre is at least 2048 above the creature, and a taller creature raises it
        // to its own height.
        float height = X87.BitsBelow(creature.Height, PixieHeight) ? PixieHeight : creature.Height;
        Vec3 center = creature.Position;
        center.Y = (float)((double)creature.Position.Y + height);
        // LevelHit takes the centre by ref and may move it before the ring is placed.
        seams.LevelHit(creature.Position, ref center);

        // `Size` holds the place on the ring, in steps of a 1024-step turn.
        if (e.Phase == 0)
        {
            // The start place is a whole step. Size later also carries a fraction.
            int start = random.Next(PixieSteps);
            e.Size = start;
            Vec3 mid = VectorMath.Scale(new Vec3(trig.Sine(start), 0f, trig.Cosine(start)), PixieRadius);
            e.Position = VectorMath.Sum(mid, center);
            e.Aux0 = seams.Emit(PixieEmitter, e.Position, default(Vec3));
            e.Phase = 1;
        }

        // The place advances 500 steps a second and wraps once a turn.
        float casting = (float)(effects.FrameSeconds * 500d + e.Size);
        // For example, with Size 1020.3 and 0.02 s frames, 1020.3 + 10 = 1030.3, whole 1030 &
        // 0x3ff = 6, so Size becomes 6.3.
        int whole = X87.Chop(X87.Floor(effects.FrameSeconds * 500d + e.Size));
        float frac = (float)((double)casting - whole);
        double offset = (whole & 0x3ff) + (double)frac;
        e.Size = (float)offset;

        // A step becomes an angle of step × 6.28 / 1024 radians.
        float x = (float)X87.Sin(offset * TwoPi * StepToTurn);
        float z = (float)X87.Cos(e.Size * TwoPi * StepToTurn);
        e.Position = VectorMath.Sum(VectorMath.Scale(new Vec3(x, 0f, z), PixieRadius), center);

        seams.UpdateEmitter(e.Aux0, EmitterMove, e.Position, e.Direction);

        // Here Length counts age upward from the start, unlike in the fire effects.
        e.Length = (float)(effects.FrameSeconds + e.Length);
        // Only the authority lands the spell, once the age reaches a second. Clearing Spell makes
        // it land only once.
        if (authority && !X87.BitsBelow(e.Length, 1f) && e.Spell != -1)
        {
            seams.LandSpell(e.Spell, e.Owner, e.Target, e.Position);
            e.Spell = -1;
        }

        if (X87.BitsAbove(e.Length, PixieTime))
        {
            End(e);
        }
    }

    /// <summary>
    /// Ends a pixie: the emitter is stopped and the effect retires.
    /// </summary>
    private void End(Effect e)
    {
        seams.UpdateEmitter(e.Aux0, EmitterStop, default(Vec3), default(Vec3));
        e.Aux0 = 0;
        e.State = 2;
    }

    /// <summary>
    /// A swinging vortex that carries its body along, burns around it after
    /// its first moments, bounces to a new target, keeps to the ground, and
    /// stops its emitters and retires after ten seconds.
    /// </summary>
    public void Vortex(Effect e, bool authority)
    {
        WorldObject body = e.Body!;
        Vec3 from = e.Position;
        int target = e.Target;

        // The body's offset from the vortex is taken before moving and reapplied at the end, so
        // the body travels with the vortex.
        Vec3 offset = VectorMath.Delta(e.Position, body.Position);
        // Takes off last tick's swing before Swing adds the new one, so the swing never builds up
        // in the path.
        e.Position = VectorMath.Delta(e.VortexSwing, e.Position);

        // The heading: the look with no height to it.
        Vec3 horizontal = e.Direction;
        horizontal.Y = 0f;
        e.Direction = VectorMath.Normalized(horizontal);

        // Past ten seconds of age, both emitters stop together, and an Aux0 of 0 means they never
        // started. The body is not moved on this tick.
        if (X87.BitsAbove(e.VortexAge, VortexLife))
        {
            if (e.Aux0 != 0)
            {
                seams.UpdateEmitter(e.Aux0, EmitterStop, default(Vec3), default(Vec3));
                seams.UpdateEmitter(e.Extra, EmitterStop, default(Vec3), default(Vec3));
                e.Aux0 = 0;
                e.Extra = 0;
            }

            e.State = 2;
            e.Spell = -1;
            return;
        }

        e.VortexAge = (float)(effects.FrameSeconds + e.VortexAge);

        // Strikes only after 0.75 s of age, judged on the age after this tick's step.
        bool strike = X87.BitsAbove(e.VortexAge, VortexStrikesAfter);
        seams.SeeThrough(body, VortexFadeLevel(e));

        Swing(e);
        steering.Accelerate(e);

        double tick = effects.FrameMs * MsToSeconds * e.Speed;
        e.Travel = (float)(tick + e.Travel);
        EffectSteering.Step(e);
        steering.TrackFromBody(e, 0f);

        // Keep the heading flat again after the steering.
        horizontal = e.Direction;
        horizontal.Y = 0f;
        e.Direction = VectorMath.Normalized(horizontal);

        MoveVortexEmitters(e);
        TurnVortexModel(e, body);

        if (strike && e.Spell != -1)
        {
            steering.RadialSpell(e.Owner, e.Spell, e.Position, VortexStrength, authority);
        }

        // On a bounce with the same target, pick a new one.
        if (steering.BounceHit(e, from) != 0 && target == e.Target)
        {
            e.Target = steering.NewTarget(e);
        }

        // Settle onto the ground below: AdjustBase probes straight down to FarBelow.
        e.Position = seams.Ground.AdjustBase(e.Position, 0f);

        // The body at its offset from the vortex.
        body.Position = VectorMath.Sum(offset, e.Position);
    }

    /// <summary>
    /// The see-through level by age: fading in over the first two seconds,
    /// solid until two seconds remain, then fading out while the emitter
    /// is told to fade.
    /// </summary>
    private int VortexFadeLevel(Effect e)
    {
        // Below age 2 the level is (1 − age/2) × 8, so age 0 gives 8 and age 1 gives 4.
        if (X87.BitsBelow(e.VortexAge, VortexFade))
        {
            return X87.Chop((1 - e.VortexAge * FadeShare) * FadeLevels);
        }

        double remaining = VortexLife - e.VortexAge;
        // Between ages 2 and 8 the level is 0.
        if (!X87.Below(remaining, 2))
        {
            return 0;
        }

        // In the last two seconds the fade is sent to the main emitter on every tick. With 1 s
        // remaining the level is 4.
        seams.UpdateEmitter(e.Aux0, EmitterFade, default(Vec3), default(Vec3));
        return X87.Chop((1 - remaining * FadeShare) * FadeLevels);
    }

    /// <summary>
    /// The swing: 512 steps a second, up to 400 sideways from the heading.
    /// </summary>
    private void Swing(Effect e)
    {
        // Size holds the swing step, growing by 512 a second with no wrap here. The sine table is
        // read at its whole part.
        e.Size = (float)(effects.FrameSeconds * SwingStepsPerSecond + e.Size);
        // (Z, 0, −X) is the flat heading turned a quarter turn, so the swing runs sideways to
        // travel.
        Vec3 sideways = new Vec3(e.Direction.Z, 0f, -e.Direction.X);
        float reach = (float)(trig.Sine(X87.Chop(X87.Floor(e.Size))) * SwingReach);
        e.VortexSwing = VectorMath.Scale(sideways, reach);
        e.Position = VectorMath.Sum(e.VortexSwing, e.Position);
    }

    /// <summary>
    /// Starts the vortex's two emitters, or moves them with it: the main
    /// one at the vortex and the top one above it.
    /// </summary>
    private void MoveVortexEmitters(Effect e)
    {
        // The first call only starts the emitters; they are moved from the next tick on.
        if (e.Aux0 == 0)
        {
            e.Aux0 = seams.Emit(VortexEmitter, e.Position, default(Vec3));

            e.Extra = seams.Emit(
                VortexTopEmitter,
                e.Position,
                default(Vec3));
            return;
        }

        Vec3 mid = e.Position;
        seams.UpdateEmitter(e.Aux0, EmitterMove, mid, mid);

        Vec3 high = mid;
        // The top emitter rides 320 above the vortex.
        high.Y = (float)(mid.Y + 320d);
        seams.UpdateEmitter(e.Extra, EmitterMove, high, high);
    }

    /// <summary>
    /// Turns the vortex model's frames at sixty a second, wrapping to its
    /// first frame past the last.
    /// </summary>
    private void TurnVortexModel(Effect e, WorldObject body)
    {
        // Scale carries a fraction of a frame between ticks. For example, 0.05 s at 60 a second
        // adds 3 frames, while 0.01 s adds 0.6 and nothing is stepped until the sum passes 1.
        double turned = effects.FrameSeconds * VortexFrameRate + e.Scale;
        e.Scale = (float)turned;
        int frames = X87.Chop(X87.Floor(turned));
        if (frames == 0)
        {
            return;
        }

        body.Frame += frames;
        (int first, int last) = seams.ModelFrames(EffectModelKind.Vortex, true);
        // The last frame itself is shown. Only past it does the model restart at first, and any
        // surplus frames are dropped.
        if (last < body.Frame)
        {
            body.Frame = first;
        }

        // Keeps only the leftover fraction.
        e.Scale = (float)((double)e.Scale - frames);
    }

    private static readonly EmitterStart FireEmitter = new EmitterStart(
        24, 0, -1, -1, EmitterFlags.Endless, 1f);

    private static readonly EmitterStart DropEmitter = new EmitterStart(
        20, 0, -1, -1, EmitterFlags.Endless, 1f);

    private static readonly EmitterStart SwarmEmitter = new EmitterStart(
        6, 0x55, 0x56, 0x57, (EmitterFlags)0, 1f);

    private static readonly EmitterStart PixieEmitter = new EmitterStart(
        2, -1, -1, -1, (EmitterFlags)0, 1f);

    private static readonly EmitterStart VortexEmitter = new EmitterStart(
        7, 0x4d, 0x49, 0x38, EmitterFlags.Endless, 1f);

    private static readonly EmitterStart VortexTopEmitter = new EmitterStart(
        25, 1, -1, -1, EmitterFlags.Endless, 1f);
}
