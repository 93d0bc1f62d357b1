using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The mover's world back-reference for the headless walk: the area's chain's push and the
/// level's containment in the marcher's terms — every bounce or lock and the name of the thing
/// touched (the object meets, the slab names), the attached initialization, the region's
/// addresses in model terms and back (the party's world turned into the BSP's, interior first,
/// <c>area.c</c> <c>FindModelArea</c> and SelectWorld's <c>gpWorldBSP</c> walk), the hit's omni
/// blocking for the level lines, and the grid's relisting.
/// </summary>
public sealed class WalkMoveSeams : IWorldSeams
{
    private readonly WalkLevel _level;
    private readonly ObjectWorld _world;
    private readonly WorldClip _clip;
    private readonly ObjectCollider _collider;
    private readonly Party _party;
    private readonly WalkLevelData _data;
    private readonly TerrainRegistry _registry;
    private readonly TurningObjects _turning;
    private readonly Func<int> _wavePhase;

    public WalkMoveSeams(
        WalkLevel level, ObjectWorld world, WorldClip clip,
        ObjectCollider collider, Party party, WalkLevelData data, TerrainRegistry registry,
        TurningObjects turning, Func<int> wavePhase)
    {
        _level = level;
        _world = world;
        _clip = clip;
        _collider = collider;
        _party = party;
        _data = data;
        _registry = registry;
        _turning = turning;
        _wavePhase = wavePhase;
        // These get this seam, so they are built last, after every field is set.
        TurningMover = new(world, turning, level, this);
        Pusher = new(world, this);
    }

    /// <summary>Turning-geometry levels use the turn segmented mover for moving objects and riding.</summary>
    public TurningMover TurningMover { get; }

    /// <summary>This fight's shared <see cref="Pusher"/>.</summary>
    public Pusher Pusher { get; }

    /// <summary>The movement-loop query into the shared <see cref="Pusher.Push"/>.</summary>
    public void Push(WorldObject moving, Vec3 by, WorldMover mover) => Pusher.Push(moving, by, mover);

    public ClipResult Clip(Vec3 from, Vec3 to, bool slides, float stepUp, ClipOptions options, bool forceGround = false) =>
        _clip.Clip(from, to, slides, stepUp, options, forceGround);

    public ObjectHit HitObjects(WorldObject moving, Vec3 baseBefore, bool onTile, bool forgetLanding = false)
    {
        // Clearing first means LandedOnTop reports only this slide's landing, not a stale one.
        if (forgetLanding) { _collider.LandedOnTop = false; }
        // Slide runs before the base and flags are read, so they describe the position after the
        // slide.
        return new(_collider.Slide(moving, baseBefore, onTile), moving.CollisionBase,
            _collider.LandedOnTop, _collider.HitFromBelow);
    }

    /// <summary>
    /// Unlike HitObjects, the landing flag is never cleared here.
    /// </summary>
    public ObjectHit Stop(WorldObject moving, Vec3 baseBefore, bool onTile) =>
        new(_collider.Stop(moving, baseBefore, onTile), moving.CollisionBase, _collider.LandedOnTop, _collider.HitFromBelow);

    /// <summary>
    /// The pushed move runs in the mover's own frame.
    /// </summary>
    public void MoveFromPush(MoveRequest request, WorldMover mover) => mover.Move(request, mover.Frame);

    /// <summary>Wired after the mount pass, which needs the frame's request: a pushed mount's
    /// letter, seats and grid relisting, for this fight's riders.</summary>
    public Action<int, int>? SeatRiders { get; set; }

    /// <summary>
    /// Until SeatRiders is wired, pushed mounts seat nobody.
    /// </summary>
    public void Mount(int slot, short mount) => SeatRiders?.Invoke(slot, mount);

    /// <summary>A rider's slab speed (<c>UserLadderSpeedAdjust</c>), if the slab hangs one.</summary>
    public float? LadderSpeed(MoveRequest request) =>
        request.Object.Creature is { } creature ? _turning.LadderSpeed(_clip, creature, request.OldPosition) : null;

    /// <summary>The wall-climbing line (<c>ClipCreatureX</c>): the faces' angles against the
    /// creature's climb allowances, measured after the slope ramp's height adjust.</summary>
    public bool CanClimbWall(MoveRequest request, float yAfterSlope) => WallClimb.CanClimb(request, yAfterSlope, _party, _level);

    public Vec3 AdjustBase(Vec3 position, float height, WorldMover mover) => mover.AdjustBase(position, height);

    /// <summary>The world's containing BSP (`CDFindModel`'s output).</summary>
    public int AreaAt(Vec3 position) => _level.AreaAt(position);

    /// <summary>A leaf's contents in an area, omni-directionally (the movement line ignores
    /// the slabs' directions).</summary>
    public int LeafContents(int area, Vec3 point) => _level.LeafContents(area, point);

    /// <summary>The global water level at this point in world space (<c>gWaterLevel</c>).</summary>
    public double BspWaterY(Vec3 point) => _clip.WaterSurface(point);

    /// <summary>
    /// The wave phase is read on every call, so the surface follows the waves.
    /// </summary>
    public bool IsUnderTerrainWater(Vec3 point, out float surface) => _data.Water.IsUnderwater(point, _wavePhase(), out surface);

    /// <summary>The world point in an area's BSP (`NewOrigin = ptr->point`, the mover's frame).</summary>
    public Vec3 ToModel(int bsp, Vec3 point) => _level.Area(bsp).ToBsp(point);

    /// <summary>An area's BSP point back to the world (`SelectWorld`'s NewPos translation).</summary>
    public Vec3 ToWorld(int bsp, Vec3 point) => _level.Area(bsp).ToWorld(point);

    public void LeaveGrid(WorldObject moving, Vec3 position) => _world.Grid.Remove(moving, position);

    public void EnterGrid(WorldObject moving, Vec3 position) => _world.Grid.Add(moving, position);

    public void MoveOnTerrain(WorldObject moving, Vec3 position) => _registry.Move(moving, position);

    /// <summary>
    /// The mover's push list is passed along, so turning bodies push what they carry.
    /// </summary>
    public void MoveTurningBody(MoveRequest request, WorldMover mover) =>
        TurningMover.Move(request, mover.Frame, mover.PushList);

    /// <summary>Mounting riders' heading lands on the carrying saddle's body (<c>SetMonsterOrientation</c>).</summary>
    public Func<int, int, int>? Rotate { get; set; }

    /// <summary>
    /// Until Rotate is wired, turns are ignored.
    /// </summary>
    public void TurnCreature(int slot, int heading) => Rotate?.Invoke(slot, heading);
}
