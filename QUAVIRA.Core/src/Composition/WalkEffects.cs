using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.Core.World;
using QUAVIRA.Core.Camera;

namespace QUAVIRA.Core.Composition;

/// <summary>The shell's walk-level visual layer: the
/// <see cref="EffectSteering"/>, its kind hosts and the
/// <see cref="EffectAnimator"/>; the <see cref="EffectMaking"/> and the
/// real <see cref="DrawnEffects"/>; the <see cref="Accumulation"/>; and the
/// non-drawn <see cref="Trails"/> — over one <see cref="EffectTable"/>.</summary>
public sealed class WalkEffects
{
    /// <summary>The engine's ppViewCamera — the camera the Z-grid walk
    /// projects through.</summary>
    public CameraState ViewCamera { get; set; } = new CameraState();

    /// <summary>The level's effect pool.</summary>
    public EffectTable Table { get; } = new EffectTable();

    public WalkEffects(CreatureTable table, ObjectWorld world, GameRandom random, GameRandom forked, IReadOnlyList<SpellFacts> spells, WalkEffectSeams seams, ISpellAccumulationSeams accumulation, WalkEffectPoolSeams pool, IReadOnlyList<BurstType> burstTypes)
    {
        Creatures = table;
        // Emitters and Drawn take forked rather than random, so their draws stay separate from the
        // animator, storm and accumulation draws on random.
        Emitters = new EmitterSystem(forked, seams);
        // Bursts draws through pool.Crt.Next, the same stream CrtRandom advances.
        Bursts = new Bursts(burstTypes, pool.Crt.Next, seams);
        Trails = new ParticleTrails(table, spells, random, seams);
        Seams = seams;
        Pool = pool;
        // Plasmas and Bubbles are the same instances the animator steps, so the exposed pools are
        // the live ones.
        Plasmas = new PlasmaEffects(Table, pool);
        Bubbles = new BubbleEffects(Table, pool);
        Chain = new ChainLightning(table, world, seams);
        var steering = new EffectSteering(table, world, Table, seams);

        var animator = new EffectAnimator(Table, new FramedEffects(Table, table, seams), new MovingEffects(Table, table, steering, random, seams), new BeamEffects(Table, table, steering, seams), new ModelEffects(Table, table, seams), new FieldEffects(Table, table, world, steering, random, TrigTables.Game, seams), Plasmas, Bubbles, seams);

        // Frame must exist before Making, and StormMaking before Storms, since each is passed into
        // the next.
        Frame = new EffectFrame(Table, animator, seams);
        Making = new EffectMaking(Table, Frame, table, world, seams);
        var aiming = new StormAiming(table, seams);
        StormMaking = new StormMaking(Table, aiming, random, TrigTables.Game, seams);
        Storms = new StormFrame(Table, aiming, new StormRain(Table, random, TrigTables.Game, seams), new BreathFlames(Table, random, seams), new CloudFlames(Table, aiming, steering, random, TrigTables.Game, seams), new BallFlights(Table, table, aiming, StormMaking, random, seams), seams);
        Drawn = new DrawnEffects(Table, table, forked, seams, pool);
        Accumulation = new SpellAccumulation(table, world, spells, random, accumulation);
        // Start runs before seams.Effects is set, so it cannot reach this layer through the seams.
        Accumulation.Start();
        // Set last, so anything reaching the layer through the seams finds every part built.
        seams.Effects = this;
    }

    /// <summary>The level's creatures.</summary>
    public CreatureTable Creatures { get; }

    /// <summary>The engine's emitter pool.</summary>
    public EmitterSystem Emitters { get; }

    /// <summary>The engine's burst pool.</summary>
    public Bursts Bursts { get; }

    /// <summary>The engine's per-creature trail monitors.</summary>
    public ParticleTrails Trails { get; }

    /// <summary>The pool-side seams — the per-area level lines and the
    /// surface lines.</summary>
    public WalkEffectPoolSeams Pool { get; }

    /// <summary>The engine's plasma pool.</summary>
    public PlasmaEffects Plasmas { get; }

    /// <summary>The engine's bubble pool.</summary>
    public BubbleEffects Bubbles { get; }

    /// <summary>The engine's chain lightning pool.</summary>
    public ChainLightning Chain { get; }

    /// <summary>How many new effects have appeared in the pool's slots over
    /// the level's life.</summary>
    public int Made { get; private set; }

    /// <summary>The engine's step.</summary>
    public EffectFrame Frame { get; }

    /// <summary>The engine's making.</summary>
    public EffectMaking Making { get; }

    /// <summary>The engine's storm making.</summary>
    public StormMaking StormMaking { get; }

    /// <summary>The engine's storm cloud step.</summary>
    public StormFrame Storms { get; }

    /// <summary>The engine's drawing.</summary>
    public DrawnEffects Drawn { get; }

    /// <summary>The engine's spell-charge monitor.</summary>
    public SpellAccumulation Accumulation { get; }

    /// <summary>The host seams.</summary>
    public WalkEffectSeams Seams { get; }

    /// <summary>The step: sets the frame time, empties the light pool,
    /// counts newly made effects, then runs the frame.</summary>
    public void Run(int frameMs, float frameSeconds)
    {
        Table.FrameMs = frameMs;
        Table.FrameSeconds = frameSeconds;
        Seams.ClearLights();
        // Counting runs before Frame.Run, so effects made during this frame's run are counted on
        // the next Run.
        Count();
        Frame.Run(true);
    }

    /// <summary>
    /// Remembers the last effect seen per slot. Only slots 0 to 31 are ever counted.
    /// </summary>
    private readonly Effect[] _seen = new Effect[32];

    private void Count()
    {
        for (int i = 0; i < 32; i++)
        {
            var now = Table[i];
            // A slot counts when it holds a different object than last time. For example, slot 3
            // going from effect A to B adds 1, and A staying adds 0. An emptied slot stores null,
            // so its next effect counts. An effect made and freed between two counts is never
            // seen.
            if (now is not null && !ReferenceEquals(now, _seen[i]))
            {
                Made++;
            }
            _seen[i] = Table[i];
        }
    }
}
