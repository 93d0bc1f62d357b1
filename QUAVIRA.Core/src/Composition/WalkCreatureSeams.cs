/*
 * Joins the creature AI and walker code to the level: sight, line and water tests, turning, moves,
 * animation, sound and creature removal. Two straight-line testers exist: the level line over the
 * shared WorldClip, whose SkippedModel is reset before each of its tests, and the drawn line built
 * over a WorldClip of its own. Frame and Physics must hold the current turn and physics frames
 * before Turn, FaceTarget, Walk or Move run, and Walker and Targets must be set before Walk and
 * CanSee. Optional hooks are set after construction; an unset hook makes its call do nothing or
 * return false. Move carries the last hit results forward between calls.
 */
using System.Runtime.InteropServices;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using MoveFlags = QUAVIRA.Core.Physics.MoveFlags;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;
using Voice = QUAVIRA.Core.Physics.WalkVoice;

namespace QUAVIRA.Core.Composition;

/// <summary>The creature and walker seams over the level: the line tests over the level's maps
/// and water, the turning, the moves, and the per-frame calls that need the creatures, the world,
/// the sound, the roll.</summary>
public sealed class WalkCreatureSeams : ICreatureWorldSeams, IWalkSeams, IWaterQueries
{
    /// <summary>
    /// Written into the shared clip's SkippedModel before each level-line test, so a value left
    /// there by another user of the clip does not reach the test.
    /// </summary>
    private const int NoEffect = -1;

    private readonly CreatureTable _table;
    private readonly ObjectWorld _world;
    private readonly WalkLevel _level;
    private readonly WalkLevelData _data;
    private readonly WalkMoveSeams _moves;
    private readonly WorldMover _mover;
    private readonly WorldClip _clip;
    private readonly CreatureTurning _turning;
    /// <summary>
    /// For each area, a table that maps a draw leaf index to a navigation point; NavPointAt reads
    /// it.
    /// </summary>
    private readonly IReadOnlyDictionary<int, IReadOnlyList<short>> _leaves;
    private readonly IAnimationSets _animations;
    private readonly GameRandom _random;
    private readonly WorldSounds _sounds;
    /// <summary>The straight lines: the level's own, and the drawn line's over a clip of its own.</summary>
    private readonly StraightLine _line, _drawnLine;
    /// <summary>The segment trace of the sight tests: one reused board.</summary>
    private readonly SegmentTrace _trace;
    /// <summary>
    /// Created on first use by the Water property and given this object as its seams; SensePhysics
    /// is the only reader.
    /// </summary>
    private WaterSense? _water;
    private readonly MonsterAppearance _appearance;
    /// <summary>The per-move request of the seam.</summary>
    private MoveRequest? _request;

    public WalkCreatureSeams(CreatureTable table, ObjectWorld world, WalkLevel level, WalkLevelData data,
        WalkMoveSeams moves, WorldMover mover, WorldClip clip, CreatureTurning turning,
        TurningObjects turningObjects, IReadOnlyDictionary<int, IReadOnlyList<short>> leaves,
        IAnimationSets animations, GameRandom random, WorldSounds sounds)
    {
        _table = table; _world = world; _level = level; _data = data; _moves = moves;
        _mover = mover; _clip = clip; _turning = turning; _leaves = leaves; _animations = animations;
        _random = random; _sounds = sounds;
        // The level line and Surfaces share _clip, but each gets its own WalkLineLevel wrapper
        // over it.
        _line = new StraightLine(new WalkLineLevel(_level, _data, turningObjects, _moves, _clip), _clip);
        // This tester gets a separate WorldClip, so drawn-line tests do not change the shared
        // clip's state, and DrawnLine never resets SkippedModel.
        _drawnLine = DrawingLine(_level, _data, turningObjects, _moves);
        Surfaces = new SurfaceLines(new WalkLineLevel(_level, _data, turningObjects, _moves, _clip), _clip);
        _trace = new SegmentTrace();
        _appearance = new MonsterAppearance(_table, new WalkAppearanceSeams(_table));
    }

    public SurfaceLines Surfaces { get; }

    public MonsterAppearance Appearance => _appearance;
    public CreatureWalker? Walker { get; set; }
    public TargetSearch? Targets { get; set; }
    /// <summary>
    /// Turn, FaceTarget and Walk read Frame.Walk for the frame time, update frequency and steered
    /// member, so Frame must be refreshed before those calls.
    /// </summary>
    public TurnFrame Frame { get; set; }
    public PhysicsFrame Physics { get; set; }

    private WaterSense Water => _water ??= new WaterSense(this);

    public int AreaAt(Vec3 position) => _level.AreaAt(position);
    public int LeafContents(int area, Vec3 point) => _level.LeafContents(area, point);
    public double BspWaterY(Vec3 point) => _moves.BspWaterY(point);
    public bool IsUnderTerrainWater(Vec3 point, out float surface) => _moves.IsUnderTerrainWater(point, out surface);
    public IGround? Ground => _mover;
    public bool CanSeeThrough(int area, Vec3 from, Vec3 to) =>
        _level.Area(area).CanSee(from, to, _trace);
    public bool CanSeeOpen(int area, Vec3 from, Vec3 to) =>
        InteriorSight.CanSeeOpen(_level.Area(area), from, to);
    public Vec3 ClipToBounds(int area, Vec3 from, Vec3 to) =>
        InteriorSight.ClipToBounds(_data.Interiors.Interiors[area].Tiles, from, to);

    /// <summary>The navigation point under a point: the draw leaf of the point under the area's hull,
    /// mapped through the area's leaf table; 0 when there is none.</summary>
    public int NavPointAt(int area, Vec3 point)
    {
        BspArea tree = _level.Area(area);
        int leaf = HullQueries.DrawLeafAt(tree.Mover.Hull, tree.ToBsp(point));
        // An area with no leaf table, or a leaf index at or past the table's end, gives 0.
        return _leaves.TryGetValue(area, out IReadOnlyList<short>? leaves) && leaf < leaves.Count
            ? leaves[leaf] : 0;
    }

    public bool IsOpen(int area, Vec3 point) => _level.Area(area).IsOpenAt(point);
    /// <summary>
    /// The tester gets a local copy of the end point, so the caller's vector stays as it was and
    /// only the hit result comes back; StraightLineEnd runs the same test and returns the end point
    /// after the tester has had the chance to change it.
    /// </summary>
    public int StraightLineFlags(Vec3 from, Vec3 to)
    {
        _clip.SkippedModel = NoEffect;
        return _line.Hit(from, ref to, false, 1, default(SlideRules));
    }
    public Vec3 StraightLineEnd(Vec3 from, Vec3 to)
    {
        _clip.SkippedModel = NoEffect;
        _line.Hit(from, ref to, false, 1, default(SlideRules));
        return to;
    }
    /// <summary>
    /// LevelLine and LevelLineStopping differ only in the third argument, true here and false in
    /// the stopping form; any change the tester makes to the end point reaches the caller through
    /// ref.
    /// </summary>
    public int LevelLine(Vec3 from, ref Vec3 to)
    {
        _clip.SkippedModel = NoEffect;
        return _line.Hit(from, ref to, true, 0, default);
    }
    public int LevelLineStopping(Vec3 from, ref Vec3 to)
    {
        _clip.SkippedModel = NoEffect;
        return _line.Hit(from, ref to, false, 0, default);
    }
    public int DrawnLine(Vec3 from, ref Vec3 to) =>
        _drawnLine.Hit(from, ref to, false, 0, default);

    /// <summary>The drawn line: the same level, over a clip of its own.</summary>
    private static StraightLine DrawingLine(WalkLevel level, WalkLevelData data,
        QUAVIRA.Core.Physics.TurningObjects turningObjects, WalkMoveSeams moves)
    {
        var clip = new WorldClip(level);
        return new StraightLine(new WalkLineLevel(level, data, turningObjects, moves, clip), clip);
    }

    /// <summary>
    /// The creature index is ignored; the answer depends only on the point.
    /// </summary>
    public bool IsWater(Vec3 point, int creature) => Surfaces.IsWater(point);
    public int MapBuildings => _data.Interiors.TerrainCount;
    public int Turn(int creature, int heading) =>
        _turning.Rotate(creature, heading, Frame.Walk.FrameMs, Frame.Walk.UpdateFrequency, Frame.Walk.SteeredMember);
    public int FaceTarget(int creature, int target) =>
        _turning.Face(creature, target, Frame.Walk.FrameMs, Frame.Walk.UpdateFrequency, Frame.Walk.SteeredMember);
    /// <summary>
    /// The first call builds the water sense; only the second item of the sense result is returned.
    /// </summary>
    public bool SensePhysics(int sub) => Water.Sense(_table[sub], _world.CreatureObjects[sub]).Item2;

    public Func<int, bool>? Speaking { get; set; }

    /// <summary>
    /// Walker must be set. headChanged is passed as 1 or 0, a creature without a voice gets a
    /// default one, and an unset Speaking hook counts as not speaking.
    /// </summary>
    public WalkMove? Walk(int mon, int sub, bool headChanged)
    {
        var creature = _table[mon];
        return Walker!.UpdateMonster(mon, sub, Frame.Walk, headChanged ? 1 : 0,
            creature.Voice ?? new Voice(), Speaking?.Invoke(mon) ?? false);
    }

    public bool CanSee(int mon, int target) => Targets!.Visible(mon, target);

    public (int, int) Move(WalkMove move)
    {
        // A new request is built for each move, but WallHit and HitObject start from the previous
        // request's values, or 0 on the first move.
        _request = new MoveRequest
        {
            Object = move.Object,
            OldPosition = move.OldPosition,
            Radius = move.Radius,
            Mode = move.Mode,
            WallHit = _request?.WallHit ?? 0,
            HitObject = _request?.HitObject ?? 0,
        };
        // The mover fills in the request, and its two hit fields are then returned as the pair.
        _mover.Move(_request, Physics);
        return (_request.WallHit, _request.HitObject);
    }

    public int DyingAnimation(int mon) => _animations.DeadDownAnimation(mon, 26);

    public void Eyes(int mon, int frame)
    {
        if (_world.CreatureObjects.TryGetValue(mon, out var body))
            _appearance.Eyes(body, frame);
    }

    public void Shadow(int mon)
    {
        if (_world.CreatureObjects.TryGetValue(mon, out var body))
            _appearance.SetShadow(mon, body);
    }

    public CreatureAttachments? Attachments { get; set; }
    public Action<int>? ClearAttackQueue { get; set; }

    public void VanishRemove(int mon)
    {
        // Indices below 6 return at once and are left unchanged.
        if (mon < 6)
            return;
        ClearAttackQueue?.Invoke(mon);
        Attachments?.Free(mon);
        var creature = _table[mon];
        creature.AnimSeq = 0;
        creature.ActionAnimation = 0;
        creature.Action = 13;
        creature.ActionArg = 13;
        if (_world.CreatureObjects.TryGetValue(mon, out var body))
        {
            body.Visible = 0;
            // The grid removal uses the creature's position before it is zeroed below. Because bit
            // 2 is set at the end, a repeated call skips this removal.
            if ((creature.AiFlags & 2) == 0)
                _world.Grid.Remove(body, creature.Position);
        }
        creature.Position = default;
        // Bit 2 is set and the 0x40 and 0x0100_0000 bits are cleared: for example, 0x0100_0041
        // becomes 0x0100_0043 after the OR and 0x03 after the mask.
        creature.AiFlags = (creature.AiFlags | 2) & ~0x0100_0040;
    }

    public Action<int>? BubblesRule { get; set; }
    public void Bubbles(int mon) => BubblesRule?.Invoke(mon);

    public WalkObjectExtensions? Extensions { get; set; }
    public void PushedObjects() => Extensions?.Pushed(_mover.PushList);

    public Action<int, int>? SeatRiders { get; set; }
    public void MountFollows(int mon, int mount) => SeatRiders?.Invoke(mon, mount);

    /// <summary>
    /// These calls are empty here and have no effect.
    /// </summary>
    public void NetState(int mon) { }
    public void NetAfflictions(int mon) { }
    public void NetFade(int mon) { }
    public void NetPush() { }
    public void PathDropped(int creature) { }

    public WalkNpcTalk? Npcs { get; set; }
    /// <summary>
    /// When Npcs is unset, NpcSees gives false and NpcGreets does nothing.
    /// </summary>
    public bool NpcSees(int mon, int leader) => Npcs?.Reach.Sees(mon, leader) ?? false;
    public void NpcGreets(int mon, int leader) => Npcs?.Conversation.Greet(mon, leader);

    public void Land(int mon)
    {
        // Hover is cleared before the landing animation starts.
        _table[mon].Flags &= ~MoveFlags.Hover;
        ((IWalkSeams)this).Animate(mon, WalkAnimation.Landing);
    }

    void IWalkSeams.Animate(int creature, WalkAnimation animation)
    {
        IAnimationSets sets = _animations;
        // Walk and Run play a single sequence. TakeOff follows with the run sequence. Any other
        // value, Landing included, plays the landing sequence followed by ready stance 0.
        switch (animation)
        {
            case WalkAnimation.Walk:
                sets.PlayAnimation(creature, sets.WalkSequence(creature), -1, -1, -1);
                return;
            case WalkAnimation.Run:
                sets.PlayAnimation(creature, sets.RunSequence(creature), -1, -1, -1);
                return;
            case WalkAnimation.TakeOff:
                sets.PlayAnimation(creature, sets.TakeOffSequence(creature), sets.RunSequence(creature), -1, -1);
                return;
            default:
                sets.PlayAnimation(creature, sets.LandingSequence(creature), sets.ReadyAnimation(creature, 0), -1, -1);
                return;
        }
    }

    public void ReadyAnimation(int creature) =>
        _animations.PlayAnimation(creature, _animations.ReadyAnimation(creature, 0), -1, -1, -1);

    /// <summary>
    /// A sequence counts as done whenever it is one of the ready stances.
    /// </summary>
    public bool AnimationDone(short sequence) => IsReadyStance(sequence);

    public static bool IsReadyStance(int sequence) => AnimationChoices.IsReadyStance(sequence);

    /// <summary>
    /// The picker chooses a sound from the creature's table entry using the shared random roll, and
    /// the result plays through the creature sound channel.
    /// </summary>
    public void Sound(int creature, int kind) =>
        CreatureSounds.Play(creature, kind, (c, k) => CreatureSounds.Pick(_table[c], k, _random), _sounds.Creature);

    public Action<int>? JumpClock { get; set; }
    public void AdvanceJumpClock(int member) => JumpClock?.Invoke(member);
    /// <summary>
    /// Looking around only replays ready stance 0.
    /// </summary>
    public void LookAround(int member) => ReadyAnimation(member);

    /// <summary>
    /// Gives the line and surface testers the level, its data, the turning objects, the moves and
    /// one WorldClip; moves go through the clip it was given, which is what keeps the drawn line's
    /// clip separate.
    /// </summary>
    private sealed class WalkLineLevel : ISurfaceLineLevel, IStraightLineLevel
    {
        private WalkLevel _level;
        private WalkLevelData _data;
        private TurningObjects _turningObjects;
        private WalkMoveSeams _moves;
        private WorldClip _clip;
        public WalkLineLevel(WalkLevel level, WalkLevelData data, TurningObjects turningObjects,
            WalkMoveSeams moves, WorldClip clip)
        { _level = level; _data = data; _turningObjects = turningObjects; _moves = moves; _clip = clip; }

        public MoveResult MoveThrough(BspMover mover, Vec3 start, Vec3 end, int hull, HullStop stop) =>
            _clip.MoveIn(mover, start, end, hull, stop);
        public bool GroundHit(Vec3 from, ref Vec3 to) => StraightLine.GroundHit(_data.Tiles, from, ref to, _clip);
        public bool HasInteriors => _level.HasInteriors;
        public bool HasTerrain => _level.HasTerrain;
        public int AreaBoundsAt(Vec3 position) => _level.AreaBoundsAt(position);
        public byte TileWater(int x, int z) => _data.Water.WaterAt(x, z);
        public int WaterBase(int kind) => _data.Water.Tables[kind].Base;
        public int LeafContents(int area, Vec3 point) => _level.LeafContents(area, point);
        /// <summary>
        /// The surface height is discarded; only the under-water answer is passed on.
        /// </summary>
        public bool IsUnderTerrainWater(Vec3 point) => _moves.IsUnderTerrainWater(point, out _);
        public int AreaAt(Vec3 position) => _level.AreaAt(position);
        public BspArea Area(int index) => _level.Area(index);
        public Vec3 ClipToBounds(int area, Vec3 inside, Vec3 outside) =>
            InteriorSight.ClipToBounds(_data.Interiors.Interiors[area].Tiles, inside, outside);
        public IReadOnlyList<QUAVIRA.Core.Physics.TurningObject> TurningNear(Vec3 point) => _turningObjects.Gather(point);
        public TerrainTiles Terrain => _data.Tiles;
    }
}
