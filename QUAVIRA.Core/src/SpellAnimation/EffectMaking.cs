using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// Effect making — making and launching one effect, from the caster
/// standing in the battlefield to the setup of what the effect looks like
/// and how it flies: models and their frames, the numbers that shape it in
/// flight, plus the explosions started when a hit lands.
/// </summary>
/// <remarks>
/// <para>
/// Creating an effect asks for a table slot through <see cref="EffectFrame"/>;
/// telling the other players, the particle emitters, bodies, models and the
/// kinds not made here stay behind <see cref="IEffectMakingSeams"/>.
/// </para>
/// </remarks>
public sealed class EffectMaking
{
    private readonly EffectTable _effects;
    private readonly EffectFrame _frame;
    private readonly QUAVIRA.Core.Creatures.CreatureTable _creatures;
    private readonly ObjectWorld _world;
    private readonly IEffectMakingSeams _seams;

    /// <summary>Returned when no effect was made.</summary>
    public const int NoAttach = -1;

    /// <summary>Range every effect is launched with.</summary>
    internal const float Reach = 14336f;

    /// <summary>Least horizontal distance kept between the caster and the
    /// effect's start.
    /// </summary>
    private const float NearestStart = 512f;

    /// <summary>Rise kept when there is no caster.
    /// </summary>
    private const float NoCasterRise = 768f;

    /// <summary>Rise of the plasma cloud, and the flight speed of the slow
    /// kinds.
    /// </summary>
    private const float PlasmaRise = 2048f;

    /// <summary>The plasma effects' spread range.</summary>
    private const int PlasmaSpread = 10;

    /// <summary>Lifetime of the plasma cloud, in milliseconds.
    /// </summary>
    private const int PlasmaMs = 4000;

    /// <summary>The lightning beam's flight speed.</summary>
    private const float LightningSpeed = 3072;

    /// <summary>The zap's flight speed and the default one.</summary>
    private const float ZapSpeed = 4096;

    /// <summary>Lifetime of the circle of fire and the magic shield, in
    /// seconds.
    /// </summary>
    private const float CircleOfFireTime = 30;
    private const float MagicShieldTime = 60;

    /// <summary>Lifetime of the twisted master.
    /// </summary>
    private const float TwistedMasterTime = 300;

    /// <summary>Lifetime of the flame drop, in seconds.
    /// </summary>
    private const float FlameDropTime = 15;

    /// <summary>Rise of the blind's marker over the target's height.
    /// </summary>
    private const double BlindRise = 768;

    public EffectMaking(EffectTable effects, EffectFrame frame, QUAVIRA.Core.Creatures.CreatureTable creatures, ObjectWorld world, IEffectMakingSeams seams)
    { _effects = effects; _frame = frame; _creatures = creatures; _world = world; _seams = seams; }

    /// <summary>Keep the caster's place on the effect's owner record.
    /// </summary>
    private void KeepCasterPlace(Effect e, int owner, Vec3 from)
    {
        // The place is kept with the record so the effect follows the
        // caster — a rise and a horizontal distance, the distance never
        // below the nearest start.
        if (owner < 0)
        {
            // Without a caster the place is fixed: rise 768, distance 512.
            e.OwnerRise = NoCasterRise;
            e.OwnerDistance = NearestStart;
            return;
        }
        var cp = _creatures[owner].Position;
        // Y is the height here, and the horizontal distance is taken over Z and X. For example,
        // from (100, 900, 300) with the caster at (100, 500, 0) gives rise 400 and distance 300,
        // which is then raised to 512.
        e.OwnerRise = (float)((double)from.Y - cp.Y);
        var dx = (double)from.Z - cp.Z;
        var dy = (double)from.X - cp.X;
        e.OwnerDistance = (float)X87.Sqrt(dx * dx + dy * dy);
        if (X87.BitsBelow(e.OwnerDistance, NearestStart))
            e.OwnerDistance = NearestStart;
    }

    /// <summary>Make the effect of a throw from the caster at the target.
    /// </summary>
    /// <remarks>
    /// The origin is the caster's collision base (the target's place when
    /// the caster's slot is not in use), the aim three quarters up the
    /// target's height.
    /// </remarks>
    public void Start(int caster, int target, int kind)
    {
        // When InUse is 0 the throw starts at the target itself, so the flight has length 0.
        var origin = _creatures[caster].InUse != 0 ? _world.CreatureObjects[caster].CollisionBase : _creatures[target].Position;
        var victim = _creatures[target];
        var aim = victim.Position;
        // For example, a target of height 1000 standing at Y 200 is aimed at Y 950.
        aim.Y = (float)(victim.Height * 0.75 + victim.Position.Y);
        Tell(kind, origin, QUAVIRA.Core.Missiles.MissileGeometry.Facing(origin, aim), aim, caster, target, -1, (short)0);
    }

    /// <summary>Make the effect from a tell — the client makes it itself
    /// when its local player is here, and always passes the tell on to
    /// the other players.
    /// </summary>
    public void Tell(int kind, Vec3 from, Mat3 facing, Vec3 to, int owner, int target, int spell, short flags, int attach = NoAttach)
    {
        // Z goes through this step once, so the local effect and the tell carry the same value.
        to.Z = X87.LoadStore(to.Z);
        // The local make depends on the player being here. The tell to the others goes out either
        // way, and the slot Make returns is dropped.
        if (_seams.LocalPlayerHere())
            Make(kind, from, to, owner, target, spell, flags, attach, facing);
        _seams.TellOthers(kind, from, facing, to, owner, target, spell, flags);
    }

    /// <summary>Make the effect — the beams, the bubbles, the chain
    /// lightning, the plasma cloud and the record kinds are made here; the
    /// other kinds go to their own sections.
    /// </summary>
    /// <param name="attach">Passed on to the sections that make the other
    /// kinds.
    /// </param>
    /// <returns>The effect's slot, or <see cref="NoAttach"/> when none was
    /// made here.</returns>
    public int Make(int kind, Vec3 from, Vec3 to, int owner, int target, int spell, short flags, int attach = NoAttach, Mat3 facing = default)
    {
        // Kinds outside the table below answer "the effect is not made
        // here". Casters can send any 16-bit value.
        if (kind < 0 || kind > 96)
            return NoAttach;

        switch (kind)
        {
            // These kinds return NoAttach with no slot taken and no call to StartOther.
            case 19:
            case 28:
            case 71:
                return NoAttach;
            case 2:
            case 22:
            case 70:
                // Kind 70 keeps its own kind number and the lightning speed; only its burst at the
                // target sets it apart in Beam.
                return Beam(kind, from, to, owner, target, spell, flags, LightningSpeed, lightning: true);
            case 9:
                return Beam(kind, from, to, owner, target, spell, flags, ZapSpeed, lightning: false);
            case 43:
                // Record effect carrying bubbles at the target.
                return Record(kind, from, to, owner, target, spell, flags, e => { e.Extra = _seams.CreateBubbles(to); });
            case 46:
                // No effect of its own; the chain lightning is made elsewhere.
                _seams.ChainLightning(from, to, owner, target, spell, flags);
                return NoAttach;
            case 47:
                // The plasma cloud: a record effect with a smoke emitter.
                return Record(kind, from, to, owner, target, spell, flags, e =>
                {
                    e.Extra = _seams.CreatePlasma(PlasmaKind.Smoke, PlasmaRise, PlasmaSpread, PlasmaMs);
                    // The bit is added on top of the flags the caster sent.
                    e.Flags |= 8;
                });
            default:
                break;
        }

        // The record kinds keep the caster's place on their record.
        if (IsRecord(kind))
        {
            return Record(kind, from, to, owner, target, spell, flags, (Effect e) =>
            {
                KeepCasterPlace(e, owner, from);
            });
        }

        // The other kinds are made by their own sections.
        return _seams.StartOther(kind, from, facing, to, owner, target, spell, flags, attach);
    }

    /// <summary>True for the kinds made as record effects that keep the
    /// caster's place.
    /// </summary>
    private static bool IsRecord(int kind) => kind is 6 or 7
        or (>= 10 and <= 18) or 20 or 21 or 23 or 26 or 27
        or (>= 29 and <= 38) or (>= 40 and <= 42) or 44 or 45
        or (>= 48 and <= 50) or (>= 52 and <= 60) or (>= 64 and <= 66) or 72 or 76
        or (>= 78 and <= 81) or (>= 83 and <= 95);

    /// <summary>Make a record effect — claim a slot, create the effect with
    /// its setup, record owner, target and spell, then the kind's own step.
    /// </summary>
    private int Record(int kind, Vec3 from, Vec3 to, int owner, int target, int spell, short flags, Action<Effect> then)
    {
        // The slot is claimed before Create, so a full table makes no body or model that no slot
        // would own.
        int slot = _frame.FreeSlot();
        if (slot == -1) return NoAttach; // the table is full
        // The speed comes by kind: 55 flies at 1024, 70 at 2048, 2 at 3072 and 6 at 4096.
        var e = Create(kind, from, to, Speed(kind), Reach, flags);
        // Owner, target and spell are set after Create, so the target replaces the -2 that Create
        // gives. The kind's own step then runs on the stored effect.
        _effects[slot] = e;
        e.Owner = owner;
        if (e.Target != -1) // an effect cut at the reach keeps its no-target mark
            e.Target = target;
        e.Spell = spell;
        then(e);
        return slot;
    }

    /// <summary>Make a line effect — the lightning kinds and the zap.
    /// </summary>
    private int Beam(int kind, Vec3 from, Vec3 to, int owner, int target, int spell, short flags, float speed, bool lightning)
    {
        // The light bolt bursts at the target as well.
        if (kind == 70)
            _seams.Burst(1, to);
        int slot = _frame.FreeSlot();
        if (slot == -1) return NoAttach;
        // A non-lightning beam is always made as kind 9.
        var e = Create(lightning ? kind : 9, from, to, speed, Reach, flags);
        _effects[slot] = e;
        e.Owner = owner;
        if (e.Target != -1) // a beam cut at the reach keeps its no-target mark
            e.Target = target;
        e.Spell = spell;
        // This must come after Create, which resets the caster's place to rise 0 and distance 768.
        KeepCasterPlace(e, owner, from);
        if (lightning)
            _seams.ClearTrailMark(slot);
        else
            e.State = 0; // the zap launch resets the state
        return slot;
    }

    /// <summary>The flight speed a record effect is launched with, by kind.
    /// </summary>
    internal static float Speed(int kind) => kind switch
    {
        >= 52 and <= 60 => 1024,
        >= 61 => PlasmaRise,
        2 => LightningSpeed,
        28 => 0,
        3 or 5 or 15 or 44 => 1024,
        0 or 4 or 11 or 20 => PlasmaRise,
        _ => ZapSpeed,
    };

    /// <summary>Create an effect flying from one place to another — its
    /// direction, length, speed and range, then the kind's setup.
    /// </summary>
    public Effect Create(int kind, Vec3 from, Vec3 to, float speed, float reach, short flags)
    {
        var direction = VectorMath.Delta(from, to);
        float length = (float)X87.Sqrt((double)direction.X * direction.X + (double)direction.Y * direction.Y + (double)direction.Z * direction.Z);
        // When from and to are the same place, as in every explosion, the length is 0, the inverse
        // is infinity and the direction parts come out NaN.
        double inverseLength = 1d / length;
        var e = new Effect
        {
            Position = from,
            Direction = new Vec3((float)(direction.X * inverseLength), (float)(direction.Y * inverseLength), (float)(direction.Z * inverseLength)),
            Scale = 1f,
            Target = -2,
            Speed = speed,
            Kind = kind,
            Length = length,
            Range = reach,
            Flags = (ushort)flags,
        };
        // SetUp runs after the initializer, so a kind may replace the default position, scale,
        // length or target. The fields written below it are set afterwards, and no kind can change
        // them.
        SetUp(e, kind, from, to, length, reach);

        // Effect bodies are drawn with a fixed light.
        if (e.Body is WorldObject obj)
            obj.Light = -31;

        // These hold for every kind. OwnerDistance starts at 768 here, not at the 512 floor
        // KeepCasterPlace uses.
        e.Word44 = 2000;
        e.Word3C = -1;
        e.Word40 = -1;
        e.OwnerRise = 0;
        e.OwnerDistance = NoCasterRise;
        // Launch copy of the direction.
        e.LaunchDirection = new Vec3(X87.LoadStore(e.Direction.X), X87.LoadStore(e.Direction.Y), X87.LoadStore(e.Direction.Z));
        // Aux 1 to 3 are cleared; Aux 0 keeps what the kind's setup gave it.
        e.Aux[3] = 0;
        e.Aux[2] = 0;
        e.Aux[1] = 0;
        return e;
    }

    /// <summary>Finish one kind — its animation and drawing, models and
    /// the numbers that shape it.
    /// </summary>
    private void SetUp(Effect e, int kind, Vec3 from, Vec3 to, float length, float reach)
    {
        switch (kind)
        {
            case 2 or 22 or 70:
                Halves(e, EffectAnimation.Lightning, EffectDrawing.LightningDraw);
                CutBeam(e, length, reach);
                break;
            case 9:
                Halves(e, EffectAnimation.Zap, EffectDrawing.ZapDraw);
                CutBeam(e, length, reach);
                break;
            case 45:
                Halves(e, EffectAnimation.LightBeam, EffectDrawing.LightBeamDraw);
                if (X87.Above(length, reach))
                    e.Target = -1;
                e.Aux[0] = 0;
                e.Travel = length;
                break;
            case 6:
                Halves(e, EffectAnimation.MagicMissile, EffectDrawing.MMissileDraw);
                break;
            case 7:
                Halves(e, EffectAnimation.Burn, EffectDrawing.BurnDraw);
                // With setFrame false, the body's frame stays as CreateBody made it.
                e.Body = Body(EffectModelKind.BurnHoop, from, from, to, setFrame: false);
                _seams.RestartBurnHoop();
                break;
            case 10:
                Halves(e, EffectAnimation.Fist, EffectDrawing.FistDraw);
                e.Body = Body(EffectModelKind.Fist, from, from, to);
                e.Size = 1024f;
                break;
            case 11:
                Halves(e, EffectAnimation.Skull, EffectDrawing.SkullDraw);
                e.Body = Body(EffectModelKind.Skull, from, from, to);
                break;
            case 12:
                Halves(e, EffectAnimation.Sphere, EffectDrawing.CSphereDraw);
                // The sphere body carries light flag 4 and starts at a tenth of its scale.
                e.Body = Body(EffectModelKind.Sphere, new Vec3(from.X, from.Y, X87.LoadStore(from.Z)), from, to, lightsFully: true);
                e.Scale = 0.1f;
                break;
            case 13:
                Halves(e, EffectAnimation.Sparkball, EffectDrawing.SparkballDraw);
                break;
            case 14:
                Halves(e, EffectAnimation.Spikeball, EffectDrawing.SpikeballDraw);
                e.Size = NoCasterRise;
                break;
            case 15 or (>= 52 and <= 59):
                Halves(e, EffectAnimation.Cylinder, EffectDrawing.PCylinderDraw);
                // Cylinder kinds pick their model item by kind: 15 shows 43, 52 to 57 show 44 to
                // 49, 58 shows 42 and 59 shows 50.
                e.Model = Model(EffectModelKind.Cylinder, CylinderSet(kind), 128f, from, from, to, EffectModelKind.Cylinder);
                e.Scale = 0.3f;
                break;
            case 16:
                Halves(e, EffectAnimation.Eyeball, EffectDrawing.EyeballDraw);
                e.Body = Body(EffectModelKind.Eye, from, from, to);
                break;
            case 17:
            case 18:
                Halves(e, EffectAnimation.Light, EffectDrawing.LightDraw);
                break;
            case 19:
                Halves(e, EffectAnimation.Butterflies, EffectDrawing.ButflowDraw);
                e.Body = Body(EffectModelKind.Eye, from, from, to);
                break;
            case 20:
                Halves(e, EffectAnimation.Vortex, EffectDrawing.VortexDraw);
                e.Body = Body(EffectModelKind.Vortex, from, from, to);
                _seams.SeeThrough(e.Body, 8);
                e.Extra = 0;
                e.Scale = 0;
                e.Size = 0;
                // Length takes the speed, which is 2048 when the effect is made through Record.
                e.Length = e.Speed;
                break;
            case 21:
            case 81:
                Halves(e, EffectAnimation.Vomit, EffectDrawing.VomitDraw);
                break;
            case 23:
                Halves(e, EffectAnimation.Scream, EffectDrawing.BreathFree);
                e.Length = 0;
                break;
            case 26:
                Halves(e, EffectAnimation.Flare, EffectDrawing.FlareDraw);
                e.Travel = length;
                break;
            case 27:
                Halves(e, EffectAnimation.Dispel, EffectDrawing.DispellDraw);
                e.Extra = 0;
                e.Position = to; // the dispell plays at the target's place
                break;
            case 29 or 30 or 31 or 34 or 35 or 42:
                Halves(e, EffectAnimation.Blood, EffectDrawing.BloodDraw);
                e.Travel = length;
                e.Position = to; // the blood effect plays at the target's place
                break;
            case 32:
                Halves(e, EffectAnimation.Nuke, EffectDrawing.NukeDraw);
                e.Body = Body(EffectModelKind.BurnHoop, from, from, to);
                break;
            case 33:
                Halves(e, EffectAnimation.Portal, EffectDrawing.PortalDraw);
                e.Length = 0;
                e.Position = to;
                break;
            case 36:
                AtTarget(e, EffectAnimation.EarthExplosion, EffectDrawing.ERExplosionDraw, to);
                break;
            case 37:
                AtTarget(e, EffectAnimation.FlameExplosion, EffectDrawing.FLExplosionDraw, to);
                break;
            case 38:
                AtTarget(e, EffectAnimation.FireballExplosion, EffectDrawing.FBExplosionDraw, to);
                break;
            case 40:
                AtTarget(e, EffectAnimation.Idle, EffectDrawing.FireWallFree, to);
                e.Travel = length;
                break;
            case 41:
                AtTarget(e, EffectAnimation.FireWall, EffectDrawing.BloodFree, to);
                // For this kind, and for 66, 72 and 95, Length holds a lifetime in seconds rather
                // than a flight length.
                e.Length = CircleOfFireTime;
                e.Aux0 = -1;
                break;
            case 43:
                AtTarget(e, EffectAnimation.Bubbles, EffectDrawing.BubblesDraw, to);
                break;
            case 44:
                Halves(e, EffectAnimation.BlessCross, EffectDrawing.BlessCrossDraw);
                e.Model = Model(EffectModelKind.BlessCross, 45, 256f, to, from, to, EffectModelKind.BlessCross);
                e.Extra = 0;
                e.Scale = 0.1f;
                break;
            case 47:
                AtTarget(e, EffectAnimation.Plasma, EffectDrawing.PlasmaDraw, to);
                break;
            case 48:
                Halves(e, EffectAnimation.Collapse, EffectDrawing.PCollapseDraw);
                // The collapse model shows frames taken from the cylinder model.
                e.Model = Model(EffectModelKind.Collapse, 45, 512f, to, from, to, EffectModelKind.Cylinder);
                e.Scale = 1f;
                e.Size = 0.1f;
                e.Extra = 0;
                break;
            case 49:
                Halves(e, EffectAnimation.Circle, EffectDrawing.BCircleDraw);
                e.Model = Model(EffectModelKind.Circle, 50, 128f, to, from, to, EffectModelKind.Circle);
                break;
            case 50:
                Halves(e, EffectAnimation.Uncircle, EffectDrawing.BCircleDraw);
                // The uncircle starts at the circle's last frame, where kind 49 starts at its
                // first.
                e.Model = Model(EffectModelKind.Circle, 50, 128f, to, from, to, EffectModelKind.Circle, lastFrame: true);
                break;
            case 60:
                AtTarget(e, EffectAnimation.StarExplosion, EffectDrawing.StarExplosionDraw, to);
                break;
            case 64:
                AtTarget(e, EffectAnimation.RockStormExplosion, EffectDrawing.RockStormExpDraw, to);
                break;
            case 65:
                AtTarget(e, EffectAnimation.IceStormExplosion, EffectDrawing.IceStormExpDraw, to);
                break;
            case 66:
                AtTarget(e, EffectAnimation.MagicShield, EffectDrawing.MagicShieldDraw, to);
                e.Length = MagicShieldTime;
                break;
            case 72:
                AtTarget(e, EffectAnimation.TwistedMaster, EffectDrawing.TMasterDraw, new Vec3(to.X, to.Y, X87.LoadStore(to.Z)));
                e.Length = TwistedMasterTime;
                e.Scale = -1;
                break;
            case 76:
            case 83:
                AtTarget(e, EffectAnimation.BloodBathExplosion, EffectDrawing.BloodBathExpDraw, to);
                break;
            case 78:
                AtTarget(e, EffectAnimation.HoleMouth, EffectDrawing.HoleMouthDraw, new Vec3(to.X, to.Y, X87.LoadStore(to.Z)));
                e.Length = 0;
                e.Scale = -1;
                break;
            case 79:
            case 80:
                Halves(e, EffectAnimation.ExplodingModel, EffectDrawing.ExplodingModelDraw);
                // Kind 79 uses the soul sphere and 80 the stone. Both are placed at the target and
                // are not turned along the flight.
                e.Body = Body(kind == 80 ? EffectModelKind.Stone : EffectModelKind.SoulSphere, to, from, to, upright: true);
                e.Length = 0;
                break;
            case 84:
                AtTarget(e, EffectAnimation.Blind, EffectDrawing.BlindDraw, to);
                e.Extra = 0;
                // The marker sits 768 over the target's height, so a target at Y 200 puts it at
                // 968.
                e.Position = new Vec3(e.Position.X, (float)(to.Y + BlindRise), e.Position.Z);
                break;
            case >= 85 and <= 88:
                Halves(e, EffectAnimation.ParticleCloud, EffectDrawing.ParticleCloudDraw);
                e.Extra = 0; // the dust starts at nothing
                e.Size = 1f;
                break;
            case >= 89 and <= 92:
                Halves(e, EffectAnimation.GasBall, EffectDrawing.GasBallDraw);
                e.Extra = 0;
                e.Size = 0.5f;
                break;
            case 93:
                Halves(e, EffectAnimation.Swarm, EffectDrawing.GazeFree);
                break;
            case 94:
                AtTarget(e, EffectAnimation.Teleport, EffectDrawing.TeleportDraw, new Vec3(to.X, to.Y, X87.LoadStore(to.Z)));
                e.Length = 0;
                break;
            case 95:
                AtTarget(e, EffectAnimation.FireDrop, EffectDrawing.FireDropDraw, to);
                e.Length = FlameDropTime;
                break;
        }
    }

    private static void Halves(Effect e, EffectAnimation animation, EffectDrawing drawing)
    { e.Animation = animation; e.Drawing = drawing; }

    /// <summary>
    /// The position is moved to the given place after the pair is set.
    /// </summary>
    private static void AtTarget(Effect e, EffectAnimation animation, EffectDrawing drawing, Vec3 at)
    { Halves(e, animation, drawing); e.Position = at; }

    /// <summary>Cut a beam's travel at the reach — a longer beam loses its
    /// target.
    /// </summary>
    private static void CutBeam(Effect e, float length, float reach)
    {
        // With reach 14336, a 20000 beam travels 14336 and loses its target, while a 10000 beam
        // travels 10000.
        e.Aux[0] = 0;
        e.Travel = length;
        if (X87.Above(length, reach))
        { e.Target = -1; e.Travel = reach; }
    }

    /// <summary>Make the effect's own body of the given model, facing along
    /// the flight unless upright.</summary>
    private WorldObject Body(EffectModelKind model, Vec3 at, Vec3 from, Vec3 to, bool setFrame = true, bool lightsFully = false, bool upright = false)
    {
        var body = _seams.CreateBody(model);
        if (lightsFully)
            body.LightFlags |= 4;
        if (setFrame)
            body.Frame = _seams.ModelFirstFrame(model);
        body.Position = at;
        // An upright body gets no from and to to face along.
        _seams.Face(body, null, upright ? default : from, upright ? default : to, upright);
        return body;
    }

    private EffectModel Model(EffectModelKind model, int item, float size, Vec3 at, Vec3 from, Vec3 to, EffectModelKind frameOf, bool lastFrame = false)
    {
        var mesh = _seams.CreateModel(model, item, size);
        // The frame comes from frameOf, which may differ from the model made.
        mesh.Frame = lastFrame ? _seams.ModelLastFrame(frameOf) : _seams.ModelFirstFrame(frameOf);
        mesh.Position = at;
        _seams.Face(null, mesh, from, to, false);
        return mesh;
    }

    /// <summary>The model item each cylinder kind shows.
    /// </summary>
    private static int CylinderSet(int kind) => kind switch
    {
        15 => 43,
        52 => 44,
        53 => 45,
        54 => 46,
        55 => 47,
        56 => 48,
        57 => 49,
        58 => 42,
        _ => 50,
    };

    // Particle emitters started for the explosions.
    private static readonly QUAVIRA.Core.Particles.EmitterStart ExplosionSparks = new(18, 74, -1, -1, 0, 1f);
    private static readonly QUAVIRA.Core.Particles.EmitterStart GreatBlastEmitter = new(8, -1, -1, -1, 0, 1f);

    /// <summary>Make the explosion of a hit at the given place — its effect
    /// and, for some kinds, a particle emitter and a ring.
    /// </summary>
    public void Explosion(int kind, Vec3 at)
    {
        switch (kind)
        {
            case 38:
                // Owner, target and spell are all -1, so the effect lands no spell and keeps the
                // fixed no-caster place.
                Make(kind, at, at, -1, -1, -1, (short)0);
                _seams.Emit(ExplosionSparks, at);
                break;
            case 64:
            case 65:
                Make(kind, at, at, -1, -1, -1, (short)0);
                break;
            case 71:
                // The great blast shows the fireball explosion, then its
                // emitter and ring.
                Make(38, at, at, -1, -1, -1, (short)0);
                _seams.Emit(GreatBlastEmitter, at);
                // The ring keeps kind 71.
                _seams.Ring(kind, at, ZapSpeed, 2f);
                break;
        }
    }
}
