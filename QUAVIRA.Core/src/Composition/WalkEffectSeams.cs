using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Encounters;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The walk's effect seams.
/// </summary>
public sealed class WalkEffectSeams : IEffectSeams, IEffectMakingSeams, IParticleSeams, IBurstSeams
{
    private readonly LevelLine line;
    private readonly LevelLine sliding;
    private readonly Func<Vec3, bool> wet;
    private readonly ModelSweep sweep;
    private readonly IGround ground;
    private readonly Action<int, int, int, Vec3> landSpell;
    private readonly IReadOnlyList<int> setFrames;
    private readonly IReadOnlyDictionary<EffectModelKind, EffectModelFrames> modelFrames;
    private readonly WalkLevel level;
    private readonly ObjectWorld world;
    private readonly Dictionary<WorldObject, EffectLook> _bodies = new();
    private readonly Dictionary<int, EffectModelKind> _models = new();
    private readonly List<EffectLight> _lights = new();
    /// <summary>
    /// This caps the lights kept per frame. ClearLights resets the count to zero.
    /// </summary>
    private const int MostLights = 64;
    /// <summary>
    /// This is one shared placeholder for every caster-less sweep. It is never added to the body
    /// map.
    /// </summary>
    private readonly WorldObject _noBody = new();
    private int _handles;
    private const int SplashType = 25;
    private const int SplashSet = 88;
    private const int SplashMistType = 27;
    private const int SplashMistSet = 92;
    private const int SplashSound = 50;
    private const float SplashRise = 32f;
    private const float VortexStepUp = 768f;
    private const float TerrainLightReach = 2048f;
    private const float InteriorLightReach = 128f;
    private const float ObjectLightReach = 4096f;

    public WalkEffectSeams(LevelLine line, LevelLine slidingLine, Func<Vec3, bool> isWater,
        ModelSweep sweep, IGround ground, Action<int, int, int, Vec3> landSpell,
        IReadOnlyList<int> setFrames,
        IReadOnlyDictionary<EffectModelKind, EffectModelFrames> modelFrames,
        WalkLevel level, ObjectWorld world)
    {
        this.line = line;
        sliding = slidingLine;
        wet = isWater;
        this.sweep = sweep;
        this.ground = ground;
        this.landSpell = landSpell;
        this.setFrames = setFrames;
        this.modelFrames = modelFrames;
        this.level = level;
        this.world = world;
        // This is a snapshot taken once at construction. Later changes to the frame map are not
        // reflected in it.
        TextureFrames = modelFrames.ToDictionary(p => p.Key, p => p.Value.TextureFrames);
    }

    /// <summary>The effect system the seams drive.</summary>
    public WalkEffects Effects { get; set; } = null!;

    /// <summary>How many spells have landed.</summary>
    public int Landed { get; private set; }

    /// <summary>How many bubble systems have been made.</summary>
    public int BubbleSetsMade { get; private set; }

    /// <summary>How many plasma knots have been made.</summary>
    public int PlasmasMade { get; private set; }

    /// <summary>How many chained lightnings have started.</summary>
    public int ChainsStarted { get; private set; }

    /// <summary>Each effect body's look.</summary>
    public IReadOnlyDictionary<WorldObject, EffectLook> Bodies => _bodies;

    /// <summary>Each effect model's kind, by handle.</summary>
    public IReadOnlyDictionary<int, EffectModelKind> Models => _models;

    /// <summary>
    /// The walk's clip, and the cast's hit answer.
    /// </summary>
    public int LevelHit(Vec3 from, ref Vec3 to)
    {
        return line(from, ref to);
    }

    /// <summary>
    /// The level's edge including its normal: the clip records the plane of the
    /// face it meets while the probe runs.
    /// </summary>
    public int LevelHitWithNormal(Vec3 from, ref Vec3 to, out Vec3 normal)
    {
        // The flag stays on only for this one probe, so other clip calls never record a normal.
        // MetNormal is read after the flag is switched back off, and it holds the plane of the
        // face met during this probe.
        Clip.RecordsNormal = true;
        int e = line(from, ref to);
        Clip.RecordsNormal = false;
        normal = Clip.MetNormal;
        return e;
    }

    /// <inheritdoc />
    public WorldClip Clip { get; init; } = new WorldClip(null);

    /// <inheritdoc />
    public Func<ClipOptions> ClipOptionsNow { get; init; } = static () => default;

    /// <inheritdoc />
    public IReadOnlyList<EffectSetPicture> SetPictures { get; init; } = Array.Empty<EffectSetPicture>();

    /// <inheritdoc />
    public (int First, int Last) MasterPicture { get; init; }

    /// <inheritdoc />
    public EffectSetPicture SetPicture(int item) =>
        item < 0 || item >= SetPictures.Count ? default : SetPictures[item];

    /// <summary>
    /// The surfaces seam: the true water bands. Until it is wired the bare seam
    /// falls back to the clip and its wetness test.
    /// </summary>
    public SurfaceLines? Surfaces { get; set; }

    /// <summary>
    /// The water probe over the surface list; without the surface list the clip's
    /// own answer stands in.
    /// </summary>
    public int WaterHit(Vec3 from, ref Vec3 to) =>
        Surfaces?.WaterHit(from, ref to, 0) ?? line(from, ref to);

    /// <summary>
    /// The model vortex's edge, normal included: the edge is the normal probe's.
    /// </summary>
    public int LevelHit(Vec3 from, ref Vec3 to, out Vec3 normal) =>
        LevelHitWithNormal(from, ref to, out normal);

    /// <summary>
    /// The water hit with the face's normal.
    /// </summary>
    public int WaterHit(Vec3 from, ref Vec3 to, out Vec3 normal)
    {
        // This is bracketed the same way as LevelHitWithNormal, but the probe goes through
        // WaterHit. So the surface list answers when it is wired, and the clip's line answers when
        // it is not.
        Clip.RecordsNormal = true;
        int e = WaterHit(from, ref to);
        Clip.RecordsNormal = false;
        normal = Clip.MetNormal;
        return e;
    }

    /// <summary>
    /// Whether a point is in moving liquid. The bare seam falls back to the
    /// wetness test; with <see cref="Surfaces"/> wired, its test answers.
    /// </summary>
    public bool IsLiquid(Vec3 at) => Surfaces?.IsLiquid(at) ?? wet(at);

    /// <summary>
    /// The body clip without a caster body and without flags.
    /// </summary>
    public int ModelHit(Vec3 from, ref Vec3 to, int owner, int target) =>
        ModelHit(null, from, ref to, owner, target, 0, out _);

    /// <summary>
    /// The dynamic-creature clip with options; <paramref name="body"/> is the
    /// caster cutting as itself, and <paramref name="flags"/> go to the sweep
    /// (see <see cref="ModelSweep.Sweep"/>). <paramref name="hit"/> is true when
    /// the sweep hit something.
    /// </summary>
    public int ModelHit(WorldObject? body, Vec3 from, ref Vec3 to, int owner, int target,
        int flags, out bool hit)
    {
        // The shared placeholder body stands in when there is no caster, so the sweep never
        // receives null.
        int e = sweep.Sweep(body ?? _noBody, from, ref to, owner, target, flags);
        // HitSomething describes the latest sweep, so it is read straight after this one, before
        // any other sweep can replace it.
        hit = sweep.HitSomething;
        return e;
    }

    /// <summary>
    /// Land: play the landing spell, and count it.
    /// </summary>
    public void LandSpell(int spell, int owner, int target, Vec3 at)
    {
        // The landing is counted before the callback runs.
        Landed++;
        landSpell(spell, owner, target, at);
    }

    /// <summary>
    /// Charge an accumulating spell with one frame's worth of strength.
    /// </summary>
    public void AccumulateSpell(int spell, int owner, int target, Vec3 center,
        float reach, float strength) =>
        Effects.Accumulation.Collide(spell, owner, target, reach, strength,
            Effects.Table.FrameMs);

    /// <summary>
    /// The two splash emitters and the splash sound.
    /// </summary>
    public void Splash(Vec3 at)
    {
        Emit(new EmitterStart(SplashType, SplashSet, -1, -1,
            default, 1), at, default);
        Vec3 up = at;
        // The mist emitter sits 32 units above the splash on Y. The sound plays at the mist's
        // point, not at the splash.
        up.Y += SplashRise;
        Emit(new EmitterStart(SplashMistType, SplashMistSet, -1, -1,
            default, 1), up, default);
        // With no sound stage wired, the splash makes no sound.
        Sounds?.Point(SplashSound, up);
    }

    /// <summary>
    /// The walk's sound stage. Null is the silent seams.
    /// </summary>
    public QUAVIRA.Core.Sound.WorldSounds? Sounds { get; set; }

    /// <summary>
    /// The spell light of an effect, placed at <paramref name="at"/>.
    /// </summary>
    public void Light(Effect effect, Vec3 at) => Light(at);

    /// <summary>
    /// The frame count per set; an unregistered or empty set has none.
    /// </summary>
    public int FrameCount(int item) =>
        item < 0 || item >= setFrames.Count ? 0 : setFrames[item];

    /// <inheritdoc />
    public int Emit(EmitterStart start, Vec3 at, Vec3 direction = default) =>
        Effects.Emitters.Create(start.Type,
            at, direction, start.Texture0, start.Texture1, start.Texture2,
            start.Scale, start.Flags);

    /// <summary>Making's seam has no direction form: its emitters ride still.</summary>
    int IEffectMakingSeams.Emit(EmitterStart start, Vec3 at) =>
        Emit(start, at);

    /// <inheritdoc />
    public void UpdateEmitter(int handle, int what, Vec3 first, Vec3 second) =>
        Effects.Emitters.Update(handle, what, first, second);

    /// <summary>
    /// A shape's first and last texture frames, or its second set's.
    /// </summary>
    public (int, int) ModelFrames(EffectModelKind model, bool second = false)
    {
        EffectModelFrames frames = modelFrames.GetValueOrDefault(model);
        return second ? (frames.SecondFirst, frames.SecondLast) : (frames.First, frames.Last);
    }

    /// <inheritdoc />
    public void SetModel(WorldObject? body, EffectModelKind model)
    {
        // The body must not be null, because Dictionary rejects null keys. An unregistered body
        // starts from the default look. Picking a model always ends any collapse in progress.
        _bodies[body!] = _bodies.GetValueOrDefault(body!) with
        {
            Model = model,
            Collapsing = false
        };
    }

    /// <inheritdoc />
    public int StartCollapse(WorldObject? body)
    {
        // The collapse length is the frame count of BurnHoop's first texture set. It is zero when
        // that model has no sets.
        _bodies[body!] = _bodies.GetValueOrDefault(body!) with { Collapsing = true };
        return FirstSetFrames(EffectModelKind.BurnHoop);
    }

    /// <inheritdoc />
    public int BlinkLength() => FirstSetFrames(EffectModelKind.Eye);

    /// <summary>
    /// The frame count of a model's first texture set, or zero without one.
    /// </summary>
    private int FirstSetFrames(EffectModelKind model)
    {
        IReadOnlyList<int>? sets = modelFrames.GetValueOrDefault(model).TextureFrames;
        // A missing list and an empty list both give zero.
        return sets is { Count: >= 1 } ? sets[0] : 0;
    }

    /// <inheritdoc />
    public void AnimateTextures(WorldObject body) => body.StepTextures();

    /// <inheritdoc />
    public void Burst(int kind, Vec3 at) =>
        Effects.Bursts.Create(kind, at, at, 0, BurstFlags.Bouncing, -1, -1, -1, -1);

    /// <inheritdoc />
    public IGround Ground => ground;

    /// <inheritdoc />
    public int StartEffect(int kind, Vec3 from, Vec3 to, int owner, int target,
        int spell, short flags) =>
        Effects.Making.Make(kind, from, to, owner, target, spell, flags);

    /// <inheritdoc />
    public void AnimateElsewhere(Effect effect) =>
        // Mode 2 — the movers.
        effect.State = 2;

    /// <inheritdoc />
    public void FreeBody(WorldObject? body) => _bodies.Remove(body!);

    /// <inheritdoc />
    public void FreeModel(EffectModel model) => _models.Remove(model.Handle);

    /// <inheritdoc />
    public WorldObject CreateBody(EffectModelKind model)
    {
        IReadOnlyList<int> frames = modelFrames.GetValueOrDefault(model).TextureFrames;
        var body = new WorldObject
        {
            Visible = 1,
            TileX = -1,
            TextureFrames = frames,
            TexturePhases = new short[frames.Count]
        };
        // The body is registered here, so SetModel, SeeThrough and FreeBody can find it by
        // reference.
        _bodies[body] = new EffectLook(model, Collapsing: false);
        return body;
    }

    /// <inheritdoc />
    public int ModelFirstFrame(EffectModelKind model) =>
        modelFrames.GetValueOrDefault(model).First;

    /// <inheritdoc />
    public int ModelLastFrame(EffectModelKind model) =>
        modelFrames.GetValueOrDefault(model).Last;

    /// <inheritdoc />
    public EffectModel CreateModel(EffectModelKind model, int item, float size)
    {
        // The handle is pre-incremented, so handles start at 1, are never 0, and are unique within
        // one seams instance.
        var created = new EffectModel { Handle = ++_handles };
        _models[created.Handle] = model;
        return created;
    }

    /// <inheritdoc />
    public void Face(WorldObject? body, EffectModel? model, Vec3 from, Vec3 to,
        bool upright = false)
    {
        // With upright set, the from and to points are ignored. The body and the model always get
        // the same orientation.
        Mat3 orientation = upright ? Mat3.Identity : EffectFacing.FromVectors(from, to);
        if (body is not null)
            body.Orientation = orientation;
        if (model is not null)
            model.Orientation = orientation;
    }

    /// <inheritdoc />
    public void SeeThrough(WorldObject? body, int level) =>
        _bodies[body!] = _bodies.GetValueOrDefault(body!) with { SeeThrough = Math.Clamp(level, 0, 8) };

    /// <summary>
    /// Unwired: no body vanishes to respawn.
    /// </summary>
    public void RestartBurnHoop()
    {
    }

    /// <summary>
    /// The bubble system; the handle names it afterwards.
    /// </summary>
    public int CreateBubbles(Vec3 at)
    {
        BubbleSetsMade++;
        return Effects.Bubbles.Create(at);
    }

    /// <summary>
    /// The plasma knot.
    /// </summary>
    public int CreatePlasma(PlasmaKind kind, float rise, int spread, int timeMs)
    {
        PlasmasMade++;
        return Effects.Plasmas.Create(kind, rise, spread, timeMs);
    }

    /// <summary>
    /// A chained lightning from the caster to the struck point.
    /// </summary>
    public void ChainLightning(Vec3 from, Vec3 to, int owner, int target,
        int spell, short flags)
    {
        ChainsStarted++;
        Effects.Chain.Start(from, to, owner, target, spell, flags);
    }

    /// <summary>
    /// The settle leg: move only, a clip without sliding against the level;
    /// the clip returns the reaching end.
    /// </summary>
    public Vec3 Settle(Vec3 from, Vec3 to) =>
        Clip.Clip(from, to, false, VortexStepUp, ClipOptionsNow(), true).End;

    /// <summary>
    /// The non-instant kinds: the ring, the particle trail kinds, and the rest
    /// to the storm making.
    /// </summary>
    public int StartOther(int kind, Vec3 from, Mat3 facing, Vec3 to, int owner,
        int target, int spell, short flags, int attach)
    {
        // Kind 51 goes to the burst ring and has no handle to give back, so it returns -1.
        if (kind == 51)
        {
            Effects.Bursts.StartRing(to, owner, target, spell);
            return -1;
        }
        // Trail kinds return the trail's handle. Whatever is left goes to the storm making and
        // returns -1.
        if (ParticleTrails.Makes(kind))
            return Effects.Trails.Start(kind, from, facing, to, owner, target, spell, flags,
                Effects.ViewCamera);
        Effects.StormMaking.Start(kind, from, to, owner, target, spell, attach);
        return -1;
    }

    /// <summary>One trail slot's mark ends.</summary>
    public void ClearTrailMark(int slot) => Effects.Trails.ClearMark(slot);

    /// <summary>
    /// Unwired: single-player, so the local player is always here.
    /// </summary>
    public bool LocalPlayerHere() => true;

    /// <summary>
    /// Unwired: single-player has no others to tell.
    /// </summary>
    public void TellOthers(int kind, Vec3 from, Mat3 facing, Vec3 to, int owner,
        int target, int spell, short flags)
    {
    }

    /// <summary>
    /// The storm's ring through its own seam.
    /// </summary>
    public void Ring(int kind, Vec3 at, float radius, float speed) =>
        Effects.StormMaking.NewRing(kind, at, radius, speed);

    /// <summary>
    /// The level's areas plane.
    /// </summary>
    public ILevelAreas Areas => level;

    /// <summary>
    /// The sliding clip.
    /// </summary>
    public int LevelHitSliding(Vec3 from, ref Vec3 to) => sliding(from, ref to);

    /// <summary>
    /// Floor adjustment over the terrain; <paramref name="force"/> decides whether
    /// high terrain lifts.
    /// </summary>
    public Vec3 TerrainBase(Vec3 at, bool force)
    {
        // Without terrain, the point comes back unchanged.
        level.Terrain?.AdjustBase(ref at, force);
        return at;
    }

    /// <summary>
    /// Whether a probe meets a tree wall.
    /// </summary>
    public bool TreeWall(Vec3 at) => TerrainTiles.TreeWallHit(level, level.Terrain, at);

    /// <inheritdoc />
    public void Light(Vec3 at)
    {
        // At most 64 lights are kept until ClearLights runs. Later lights in the same frame are
        // dropped silently rather than replacing older ones.
        if (_lights.Count >= MostLights)
            return;
        // A point counts as terrain only when it lies in no area and inside no area's bounds.
        bool terrain = level.AreaAt(at) == -1 && level.AreaBoundsAt(at) == -1;
        // A terrain light gets no object reach (0) and a world reach of 2048. Any other light gets
        // 4096 for objects and 128 for the world.
        _lights.Add(terrain ? new EffectLight(at, 0, TerrainLightReach) :
            new EffectLight(at, ObjectLightReach, InteriorLightReach));
    }

    /// <summary>This frame's lights.</summary>
    public IReadOnlyList<EffectLight> Lights => _lights;

    /// <summary>
    /// Drop the list.
    /// </summary>
    public void ClearLights() => _lights.Clear();

    /// <summary>
    /// Advance the storm's models by this frame's count.
    /// </summary>
    public void AnimateStormModels() => StormTicks += Effects?.Table.FrameCount ?? 0;

    /// <summary>
    /// Every model's texture frame counts.
    /// </summary>
    public IReadOnlyDictionary<EffectModelKind, IReadOnlyList<int>> TextureFrames { get; }

    /// <summary>The storm's animation count.</summary>
    public long StormTicks { get; private set; }

    /// <summary>
    /// Whether the creature's body has the attachment point.
    /// </summary>
    public bool HasAttach(int creature, int part) =>
        world.CreatureObjects.TryGetValue(creature, out WorldObject? body) &&
        body.Attachments?.Has(part) == true;

    /// <inheritdoc />
    public void AttachPoint(int creature, int part, ref Vec3 at)
    {
        // The creature must be in CreatureObjects and its body must have attachments. HasAttach
        // checks both; this method does not, so an unknown creature throws KeyNotFoundException.
        WorldObject body = world.CreatureObjects[creature];
        at = body.Attachments!.PointOf(body, part);
    }
}

/// <summary>
/// An effect light as placed this frame: where it reads, and its reach — the
/// object kind's 4096 or the interior kind's 128.
/// </summary>
public readonly record struct EffectLight(Vec3 At, float ObjectReach, float WorldReach);

/// <summary>
/// The walk's encounter seams.
/// </summary>
public sealed class WalkEncounterSeams : IEncounterSeams
{
    private readonly WalkLevel level;
    private readonly InteriorMap interiors;
    private readonly ObjectWorld world;
    private readonly CreatureTable table;
    private readonly WalkCreatureSeams creatures;
    private readonly IGround ground;
    private readonly Func<int, int, Vec3, Vec3, int, int, int> makeCreature;
    private readonly Func<int, int> findTarget;
    private readonly PathFinder paths;
    /// <summary>
    /// Interior origins are given only for areas 0 through 15, even when the interiors plane lists
    /// more.
    /// </summary>
    private const int ListPlaces = 16;
    private readonly WalkObjectSpaceSeams _space;

    public WalkEncounterSeams(WalkLevel level, InteriorMap interiors, ObjectWorld world,
        CreatureTable table, WalkCreatureSeams creatures, IGround ground,
        Func<int, int, Vec3, Vec3, int, int, int> makeCreature, Func<int, int> findTarget,
        PathFinder paths)
    {
        this.level = level;
        this.interiors = interiors;
        this.world = world;
        this.table = table;
        this.creatures = creatures;
        this.ground = ground;
        this.makeCreature = makeCreature;
        this.findTarget = findTarget;
        this.paths = paths;
        // The occupancy test counts only objects that are in play.
        _space = new WalkObjectSpaceSeams(this.level, WalkObjectSpaceSeams.InPlay);
    }

    public ILevelAreas Areas => level;

    /// <summary>
    /// Areas offset by one; no area is zero.
    /// </summary>
    public int Interior(int area) => area < 0 ? 0 : area + 1;

    /// <summary>
    /// The interior's ground point, given over by the interiors plane.
    /// </summary>
    public Vec3? InteriorOrigin(int area) =>
        area >= 0 && area < ListPlaces && area < interiors.Interiors.Count
            ? interiors.Interiors[area].Origin
            : null;

    /// <summary>
    /// The terrain heights the spawner descends its candidates with.
    /// </summary>
    public IGround Ground => ground;

    /// <summary>
    /// The object-space occupancy test.
    /// </summary>
    public bool SpaceFree(Vec3 at, float margin, int interior) =>
        ObjectSpace.IsFree(at, margin, interior, world.Grid, table, _space);

    /// <summary>
    /// The water test: one when the point is in water, else zero.
    /// </summary>
    public int WaterAt(Vec3 at) =>
        creatures.IsWater(at, -1) ? 1 : 0;

    /// <summary>
    /// The interior is the area plus one, so this subtracts one to get back to the area. Area 3
    /// becomes interior 4 and comes back as 3. Interior 0 gives area -1, which means no area.
    /// </summary>
    public bool CanSee(int interior, Vec3 from, Vec3 to) =>
        creatures.CanSeeOpen(interior - 1, from, to);

    /// <summary>
    /// Out of line of sight: the path finder's search, judged by the spawner's
    /// own hidden verdict.
    /// </summary>
    public Vec3? NavigationOutOfSight(Vec3 from, int interior) =>
        paths.OutOfSight(interior - 1, from, at =>
            EncounterSight.Hidden(at, interior, table, world, SpaceFree,
                (area, a, to) => CanSee(area, a, creatures.ClipToBounds(area - 1, a, to))));

    /// <summary>
    /// A slot of -1 asks the maker for a new slot. RecreateCreature passes a slot to reuse instead.
    /// </summary>
    public int CreateCreature(int kind, Vec3 at, Vec3 angles, int target, int flags) =>
        makeCreature(-1, kind, at, angles, target, flags);

    public int RecreateCreature(int slot, int kind, Vec3 at, Vec3 angles, int target, int flags) =>
        makeCreature(slot, kind, at, angles, target, flags);

    /// <summary>
    /// Unwired: telling a creature who triggered it does nothing.
    /// </summary>
    public void CreatureTold(int mon, int target)
    {
    }

    /// <summary>
    /// The creature's target, through the supplied finder.
    /// </summary>
    public int FindTarget(int fallback) => findTarget(fallback);

    /// <summary>
    /// The presentation plane's callback: the walk's member says the line.
    /// </summary>
    public Action<int, int, string>? MemberTalk { get; set; }

    /// <summary>Say a line as member N, with the player's name.</summary>
    public void Say(int member, int line, string name) => MemberTalk?.Invoke(member, line, name);
}

/// <summary>
/// The walk's entity-sound seams: the stage's queues (silent while sound
/// is off) and the entity places.
/// </summary>
public sealed class WalkEntitySoundSeams : IEntitySoundSeams, IPropSoundSeams
{
    /// <summary>
    /// The stage is fetched on every call, so a stage set or swapped later is picked up.
    /// </summary>
    private readonly Func<QUAVIRA.Core.Sound.WorldSounds?> sounds;
    private readonly Func<int, int, Vec3> entityPlace;
    private readonly Func<bool> soundOff;

    public WalkEntitySoundSeams(Func<QUAVIRA.Core.Sound.WorldSounds?> sounds,
        Func<int, int, Vec3> entityPlace, Func<bool> soundOff)
    {
        this.sounds = sounds;
        this.entityPlace = entityPlace;
        this.soundOff = soundOff;
    }

    /// <summary>
    /// When sound is off, or there is no stage, the answer is -1 and the stage is never touched. A
    /// prop sound plays at its point with Z zeroed, and the Z goes along on its own. For example, a
    /// prop at (10, 20, 5) plays at (10, 20, 0) and passes 5. Every other place passes its point
    /// unchanged, with 0.
    /// </summary>
    public int Play(int sound, int loop, QUAVIRA.Core.Sound.SoundPlace place, int who, Vec3 at) =>
        soundOff() ? -1 : sounds()?.Stage.Play(sound, place, who,
            place == QUAVIRA.Core.Sound.SoundPlace.Prop ? at with { Z = 0 } : at,
            loop != 0, place == QUAVIRA.Core.Sound.SoundPlace.Prop ? at.Z : 0) ?? -1;

    public void Stop(int sound, int voice)
    {
        // Only positive voices reach the stage. The -1 that Play returns when silent, and zero,
        // are dropped here.
        if (voice > 0)
            sounds()?.Stage.Stop(voice);
    }

    public Vec3 EntityPlace(int bsp, int entity) => entityPlace(bsp, entity);
}
