using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// The effects that draw themselves one frame on the way.
/// </summary>
public sealed class DrawnEffects
{
    private const int LightningBolts = 36;
    private const int LightningGlows = 37;
    private const int RedBolts = 38;
    private const int RedGlows = 39;
    private const int DarkBolts = 18;
    private const int DarkGlows = 19;
    private const int ZapBolts = 31;
    private const int ZapGlows = 32;
    private const int BeamBolts = 33;
    private const int SparkSet = 28;
    private const int SparkBurst = 29;
    private const int ShieldSet = 41;
    private const int RedLightning = 70;
    private const int DarkLightning = 22;
    private const float BeamShortening = -256f;
    private const float ZapShortening = -512f;
    private const int Jitter = 0x40;
    private const int DeadDraw = 0x100;
    private const int SparkTurn = 0x400;
    private const int MasterRing = 51;
    private const int Dying = 3;
    private const double Middle = 0.5;
    private const int LightLastPhase = 2;
    private const int LightKind = 17;

    /// <summary>What the sphere looks like in each of its ten frames.</summary>
    private static ReadOnlySpan<int> SphereGlows => [0x100, 0x200, 0x300, 0x400, 0x5dc, 0x401, 0x300, 0x200, 0x100, 0x40];

    /// <summary>
    /// Turned by the view's orientation and added to the camera's place, this gives the caster's
    /// eye.
    /// </summary>
    private static readonly Vec3 EyeStart = new(0f, -350f, 400f);
    private static readonly EmitterStart LightSparks = new(19, 0x58, -1, -1, EmitterFlags.None, 1f);

    private readonly EffectTable _effects;
    private readonly QUAVIRA.Core.Creatures.CreatureTable _creatures;
    private readonly GameRandom _random;
    private readonly IEffectSeams _seams;
    private readonly IEffectPoolSeams _pool;

    public DrawnEffects(EffectTable effects, QUAVIRA.Core.Creatures.CreatureTable creatures, GameRandom random, IEffectSeams seams, IEffectPoolSeams pool)
    {
        _effects = effects;
        _creatures = creatures;
        _random = random;
        _seams = seams;
        _pool = pool;
    }

    /// <summary>
    /// What the draw work looks from, captured when the draw begins and held for
    /// the whole of it.
    /// </summary>
    public EffectView View { get; private set; }

    /// <summary>
    /// One draw pass: the effects without the <see cref="EffectFlags.DrawnLast"/>
    /// flag first, then those with it. <paramref name="view"/> is captured for the
    /// whole pass.
    /// </summary>
    public void Run(EffectView view)
    {
        // Set before any drawing, so everything in the pass reads the same view.
        View = view;
        // Empty slots are skipped, and Decided effects always draw after all the others.
        for (var i = 0; i < 32; i++)
        {
            var e = _effects[i];
            if (e is not null && (e.Flags & EffectFlags.DrawnLast) == 0)
            {
                Draw(e, view);
            }
        }

        for (var i = 0; i < 32; i++)
        {
            var e = _effects[i];
            if (e is not null && (e.Flags & EffectFlags.DrawnLast) != 0)
            {
                Draw(e, view);
            }
        }
    }

    /// <summary>The per-frame work, by drawing variant: lightning, zap, light beam,
    /// sparkball, sphere, light, plasma, magic shield and twisted master.</summary>
    public void Draw(Effect e, EffectView view)
    {
        // A drawing variant not named here does nothing for the frame.
        switch (e.Drawing)
        {
            case EffectDrawing.LightningDraw:
                Lightning(e, view);
                break;
            case EffectDrawing.ZapDraw:
                Zap(e, view);
                break;
            case EffectDrawing.LightBeamDraw:
                LightBeam(e, view);
                break;
            case EffectDrawing.SparkballDraw:
                Sparkball(e);
                break;
            case EffectDrawing.CSphereDraw:
                Sphere(e);
                break;
            case EffectDrawing.LightDraw:
                Light(e);
                break;
            case EffectDrawing.PlasmaDraw:
                Plasma(e);
                break;
            case EffectDrawing.MagicShieldDraw:
                MagicShield(e);
                break;
            case EffectDrawing.TMasterDraw:
                TwistedMaster(e);
                break;
        }
    }

    // ---------------------------------------------------------------- the verbs

    /// <summary>Fork lightning, cloned in red and in dark.</summary>
    public void Lightning(Effect e, EffectView view)
    {
        // Frame counts are read before the camera test, and the red and dark kinds replace the
        // bolt count below.
        var variants = _seams.FrameCount(LightningBolts);
        _ = _seams.FrameCount(LightningGlows);

        // A beam skipped for the camera makes no random draws, so how much of the random sequence
        // a frame uses depends on the camera.
        if (!Beam(e, view, out var itself))
        {
            return;
        }

        Shorten(e, itself, BeamShortening);

        if (e.Kind == RedLightning)
        {
            variants = _seams.FrameCount(RedBolts);
            _ = _seams.FrameCount(RedGlows);
        }
        else if (e.Kind == DarkLightning)
        {
            variants = _seams.FrameCount(DarkBolts);
            _ = _seams.FrameCount(DarkGlows);
        }

        // One draw picks the bolt variant, then Jitters makes eight more.
        _random.Next(variants);
        Jitters();
    }

    /// <summary>The same again, shortened twice over.</summary>
    public void Zap(Effect e, EffectView view)
    {
        var variants = _seams.FrameCount(ZapBolts);
        _ = _seams.FrameCount(ZapGlows);

        if (!Beam(e, view, out var itself))
        {
            return;
        }

        Shorten(e, itself, BeamShortening);
        if (itself)
        {
            // Added after Shorten's clamp: a travel of 1000 becomes 744, then 232.
            e.Travel += ZapShortening;
        }

        _random.Next(variants);
        Jitters();
    }

    /// <summary>A beam only changes its variant.</summary>
    public void LightBeam(Effect e, EffectView view)
    {
        var bolts = _seams.FrameCount(BeamBolts);
        // Tested on the effect's own line, with no move to the caster's eyes.
        if (OnItsLine(view.Position, e.Position, e.Direction))
        {
            return;
        }

        _random.Next(bolts);
        // A drawn beam takes one game random draw and two from the pool's source.
        _ = _pool.CrtRandom();
        _ = _pool.CrtRandom();
    }

    /// <summary>The ball's glow follows its growth, and the bursting one draws
    /// changing frames at another set size.</summary>
    public void Sparkball(Effect e)
    {
        _ = _seams.FrameCount(SparkSet);
        // Phase 1 is the burst. Other phases draw a turn below 0x400 instead.
        if (e.Phase == 1)
        {
            _ = _seams.FrameCount(SparkBurst);
        }
        else
        {
            _random.Next(SparkTurn);
        }
    }

    /// <summary>The sphere's frame sets its glow size.</summary>
    public void Sphere(Effect e)
    {
        // Body must be set whenever this runs, since its frame is read before the phase test.
        var frame = e.Body.Frame;
        // Phase 0 keeps Size, as does a frame past the table's ten entries. Frame 4 gives 0x5dc.
        if (e.Phase != 0 && frame < SphereGlows.Length)
        {
            e.Size = SphereGlows[frame];
        }
    }

    /// <summary>While the light-sparks emitter still runs.</summary>
    public void Light(Effect e)
    {
        // Emits on every drawn frame of kind 17 until its phase reaches 2.
        if (e.Phase != LightLastPhase && e.Kind == LightKind)
        {
            _seams.Emit(LightSparks, e.Position, default);
        }
    }

    /// <summary>Goes once it has no plasma left.</summary>
    public static void Plasma(Effect e)
    {
        // A negative Extra means no plasma is left.
        if (e.Extra < 0)
        {
            e.State = EffectState.Destroy;
        }
    }

    /// <summary>The shield's frame follows its phase, and it goes when its target
    /// does.</summary>
    public void MagicShield(Effect e)
    {
        _ = _seams.FrameCount(ShieldSet);
        // A target of -1 or a slot no longer in use removes the shield.
        if (e.Target < 0 || _creatures[e.Target].InUse == 0)
        {
            e.State = EffectState.Destroy;
            return;
        }

        if (e.Phase == 0)
        {
            e.Phase = 1;
        }
    }

    /// <summary>Goes when its target dies; first starts a ring at the target's middle.</summary>
    public void TwistedMaster(Effect e)
    {
        // The effect is also removed once the target's DeathState reaches 3.
        if (e.Target < 0 || _creatures[e.Target].InUse == 0 || _creatures[e.Target].DeathState >= Dying)
        {
            e.State = EffectState.Destroy;
            return;
        }

        // The ring starts once, at half height: height 180 at Y 0 puts it at 90. It has no owner,
        // target or spell.
        if (e.Phase == 0)
        {
            Creature target = _creatures[e.Target];
            Vec3 half = target.Position;
            half.Y = (float)(target.Height * Middle + target.Position.Y);
            _seams.StartEffect(MasterRing, half, half, -1, -1, -1, 0);
            e.Phase = 1;
        }
    }

    // --------------------------------------------------------------- the parts

    /// <summary>
    /// Whether the beam is drawn at all - not when the camera is on its line - with
    /// its start moved to the caster's eyes when the camera follows the caster.
    /// <paramref name="itself"/> is set unless the camera follows the owner or the
    /// target from their own eyes.
    /// </summary>
    private static bool Beam(Effect e, EffectView view, out bool itself)
    {
        Vec3 position = e.Position;
        Vec3 direction = e.Direction;

        // With its own camera, itself is always true. Following the owner or target from their
        // eyes, it is false. Following anyone else, it is true.
        itself = view.OwnCamera || (view.CameraMan != e.Owner && view.CameraMan != e.Target);
        // Only following the owner moves the start, and following the target keeps the effect's
        // own start.
        if (!view.OwnCamera && view.CameraMan == e.Owner)
        {
            FromTheEyes(view, e, ref position, ref direction);
        }

        // When the camera is on the line of the shot the effect is skipped for the frame.
        return !OnItsLine(view.Position, position, direction);
    }

    /// <summary>The caster's eye, and a direction aimed at the tip from there.</summary>
    private static void FromTheEyes(EffectView view, Effect e, ref Vec3 position, ref Vec3 direction)
    {
        // The tip comes from the effect's own start and direction, before either is replaced.
        Vec3 tip = VectorMath.Sum(VectorMath.Scale(e.Direction, e.Travel), e.Position);
        position = VectorMath.Sum(ModelAttachments.Turned(EyeStart, view.Orientation), view.Position);
        direction = VectorMath.NormalizedByInverse(VectorMath.Delta(position, tip));
    }

    /// <summary>Whether a point is about on the line through <paramref name="position"/> along <paramref name="direction"/>.</summary>
    private static bool OnItsLine(Vec3 camera, Vec3 position, Vec3 direction)
    {
        // Projects the camera's offset onto the direction and tests what is left over. The
        // direction is taken as unit length.
        Vec3 ray = VectorMath.Delta(position, camera);
        var across = (float)VectorMath.Dot(ray, direction);
        return VectorMath.IsAboutZero(VectorMath.Delta(VectorMath.Scale(direction, across), ray));
    }

    /// <summary>The shortening the bolt paintings ask for, clamped at nothing.</summary>
    private static void Shorten(Effect e, bool itself, float by)
    {
        if (itself)
        {
            e.Travel += by;
        }

        if (X87.Above(0.0, e.Travel))
        {
            e.Travel = 0f;
        }
    }

    /// <summary>The random draws of the two bolt paintings.</summary>
    private void Jitters()
    {
        // Makes eight draws per call in a fixed order: three below 0x40, then one below 0x100,
        // twice.
        for (var pass = 0; pass < 2; pass++)
        {
            _random.Next(Jitter);
            _random.Next(Jitter);
            _random.Next(Jitter);
            _random.Next(DeadDraw);
        }
    }
}
