using System.Numerics;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The walk's registry of objects a box carries about: items riding a <see cref="CarrierKind"/>
/// box at their offsets from it, a monster following a <see cref="ChestMonsterKind"/> box. Pushes
/// and follows keep them in place; an emptied carrier hides its contents' polygon group.
/// </summary>
public sealed class WalkObjectExtensions
{
    /// <summary>Extension kind: a box carrying items.</summary>
    public const int CarrierKind = 0;

    /// <summary>Extension kind: a chest monster following its attached box.</summary>
    public const int ChestMonsterKind = 3;

    /// <summary>
    /// A carrier holds at most this many items.
    /// </summary>
    private const int MostItems = 10;
    private const float ChestMonsterLift = 140f;
    /// <summary>
    /// Keyed by the box's prop index; a box has at most one extension.
    /// </summary>
    private readonly Dictionary<int, Extension> _by = [];

    /// <summary>Called with a chest monster's id after it has followed its box.</summary>
    public Action<int>? SyncCreature { get; set; }

    public WalkObjectExtensions(WalkItemObjects objects, CreatureTable table, ObjectWorld world)
    {
        _objects = objects;
        _creatures = table;
        _world = world;
    }

    /// <summary>
    /// Every (box, contents, type) entry, a carrier expanded to its occupied slots.
    /// </summary>
    public IEnumerable<(int Box, int Other, int Type)> Entries =>
        _by.SelectMany(e =>
            e.Value.Type != ChestMonsterKind
                ? e.Value.Items.Where(i => i > 0).Select(i => (e.Key, i, e.Value.Type))
                : [(e.Key, e.Value.Monster, ChestMonsterKind)]);

    private WalkItemObjects _objects;

    private CreatureTable _creatures;

    private ObjectWorld _world;

    /// <summary>
    /// Adds <paramref name="other"/> to <paramref name="box"/>'s extension of
    /// <paramref name="kind"/>.
    /// </summary>
    public void Add(int box, int other, int kind)
    {
        // Only the first Add for a box creates its extension, so that call's kind fixes Type.
        // Later Adds of another kind reuse it without changing Type.
        if (!_by.TryGetValue(box, out var ext)) _by[box] = ext = new Extension(kind);
        if (kind == CarrierKind)
        {
            // A slot holding 0 or less counts as free. When all MostItems slots are taken, or
            // either object is missing, the item is not added at all.
            var slot = Array.FindIndex(ext.Items, i => i <= 0);
            if (slot >= 0 && _objects.Objects[box] is { } b && _objects.Objects[other] is { } o)
            {
                ext.Items[slot] = other;
                // The offset is box minus item, and Update places the item at box minus offset.
                // For example, a box at (100,0,50) and an item at (90,20,50) give an offset of
                // (10,-20,0); when the box moves to (130,0,50), the item settles at (120,20,50).
                ext.Offsets[slot] = Sub(b.Place, o.Place);
            }
        }
        else if (kind == ChestMonsterKind)
        {
            ext.Monster = other;
            // The monster rides ChestMonsterLift units above the box on Y, with no X or Z offset.
            ext.MonsterOffset = new Vec3(0, ChestMonsterLift, 0);
        }
    }

    /// <summary>
    /// Takes the item out of the first carrier holding it; a carrier left with no contents hides
    /// its polygon group and drops its extension.
    /// </summary>
    public void Remove(int item)
    {
        // The matches are copied to a list because the loop may remove the box from _by. Only the
        // first matching carrier is handled, since the loop returns after it.
        foreach (var (box, ext) in _by.Where(e => e.Value.Type == CarrierKind && e.Value.Items.Contains(item)).ToList())
        {
            for (var s = 0; s < MostItems; s++)
                if (ext.Items[s] == item) ext.Items[s] = 0;
            if (!ext.Items.Any(i => i > 0))
            {
                _objects.Body(box)?.SetPolygonGroup(1, 0);
                _by.Remove(box);
            }
            return;
        }
    }

    /// <summary>
    /// Each pushed prop that has an extension updates it.
    /// </summary>
    public void Pushed(IEnumerable<WorldObject> pushList)
    {
        // Works on a copy of the incoming list, taken before any update runs.
        foreach (var o in pushList.ToList())
        {
            var r = new ObjectRef(o.ObjectTag);
            // Only props are looked up, by their index, so other tagged objects never match a box
            // key.
            if (r.IsProp && _by.ContainsKey(r.Index)) Update(r.Index);
        }
    }

    /// <summary>A chest monster moves with its box.</summary>
    public void Follow(int box)
    {
        if (_by.TryGetValue(box, out var ext) && ext.Type == ChestMonsterKind) FollowBox(box, ext);
    }

    /// <summary>
    /// Carried items re-settle at their offsets from the moved box; a chest monster follows its
    /// box unless it is dead. A monster no longer in use unhooks its extension.
    /// </summary>
    private void Update(int box)
    {
        // Callers check the key first, because the indexer throws on a box with no extension.
        var ext = _by[box];
        if (ext.Type == ChestMonsterKind)
        {
            FollowBox(box, ext);
            return;
        }

        // An extension of any other kind does nothing when pushed.
        if (ext.Type != CarrierKind) return;
        if (_objects.Objects[box] is not { } b) return;
        for (var s = 0; s < MostItems; s++)
        {
            if (ext.Items[s] == 0 || _objects.Objects[ext.Items[s]] is not { } o) continue;
            // Only the position follows the box; the item keeps its own turn.
            _objects.Settle(ext.Items[s], Sub(b.Place, ext.Offsets[s]), o.Turn);
        }
    }

    private void FollowBox(int box, Extension ext)
    {
        var monster = _creatures[ext.Monster];
        // An unused monster drops the box's extension. A dead one stays registered but no longer
        // moves.
        if (monster.InUse == 0) _by.Remove(box);
        else if ((monster.AiFlags & CreatureFlags.Gone) == 0
            && _objects.Objects[box] is { } b && _world.CreatureObjects.TryGetValue(ext.Monster, out var wo))
        {
            // Remove the monster from the grid under its old position before moving it, then file
            // it again at the new one. Reversing this order would leave it filed where it no
            // longer stands.
            _world.Grid.Remove(wo, monster.Position);
            monster.Position = new Vec3(
                b.Place.X + ext.MonsterOffset.X,
                b.Place.Y + ext.MonsterOffset.Y,
                b.Place.Z + ext.MonsterOffset.Z);
            // The monster also takes the box's turn.
            monster.Angles = b.Turn;
            _world.Grid.Add(wo, monster.Position);
            // The collision base is re-pinned at the new position after the grid entry is added.
            wo.SetCollisionBase(monster.Position);
            // Called last, once position, angles and grid entry all agree.
            SyncCreature?.Invoke(ext.Monster);
        }
    }

    private static Vec3 Sub(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private sealed class Extension(int type)
    {
        public int Type { get; } = type;
        public int[] Items { get; } = new int[MostItems];
        public Vec3[] Offsets { get; } = new Vec3[MostItems];
        public int Monster;
        public Vec3 MonsterOffset;
    }
}

/// <summary>
/// Loose-object seams: segment clips against the walk's world and moves through the physics
/// frame.
/// </summary>
public sealed class WalkObjectMoveSeams(
    WorldClip clip,
    WorldMover mover,
    Func<PhysicsFrame> frame) : ILooseObjectSeams, PartyMovement.ILatchPullSeams
{
    public Vec3 Clip(Vec3 from, Vec3 to)
        => clip.Clip(from, to, slides: true, stepUp: 0, mover.ClipOptionsNow, forceGround: false).End;

    public void Move(MoveRequest request) => mover.Move(request, frame());

    /// <summary>The extensions that follow pushed props.</summary>
    public WalkObjectExtensions? Extensions { get; set; }
    /// <summary>
    /// With no Extensions set, pushes are ignored.
    /// </summary>
    public void PushedExtensions(List<WorldObject> pushList) => Extensions?.Pushed(pushList);
}

/// <summary>
/// Object-space queries: terrain tiles, level areas and drawn model heights.
/// </summary>
public sealed class WalkObjectSpaceSeams(
    WalkLevel level,
    Func<WorldObject, float> drawnHeight) : QUAVIRA.Core.Encounters.IObjectSpaceSeams
{
    private TerrainTiles Tiles => level.Terrain;

    /// <summary>The terrain tile grid's width and height.</summary>
    public (int X, int Z) TerrainTiles => (Tiles.Width, Tiles.Height);

    /// <summary>Wall flags and textured flag of a cell at its row-major offset; the textured flag
    /// reads 1 past the end of its array.</summary>
    public (byte, byte) Tile(int x, int z)
    {
        // Row-major order: with a width of 64, cell (3,2) is at offset 2*64+3 = 131.
        var offset = z * Tiles.Width + x;
        return (Tiles.WallFlags[offset], offset < Tiles.Textured.Length ? Tiles.Textured[offset] : (byte)1);
    }

    /// <summary>The level's areas; interiors are numbered from 1, a negative area is interior 0.</summary>
    public Physics.ILevelAreas Areas => level;

    /// <summary>
    /// Area -1 maps to interior 0 and area 0 to interior 1.
    /// </summary>
    public int Interior(int area) => area >= 0 ? area + 1 : 0;
    /// <summary>
    /// Subtracting 1 turns the interior number back into an area index, the inverse of Interior.
    /// </summary>
    public bool OpenInInterior(int interior, Vec3 at) => level.Area(interior - 1).IsOpenAt(at);
    public bool TurningObjectsAllow(Vec3 at) => level.TurningObjectsAllow(at);

    /// <summary>
    /// An object's drawn model height, from the supplied <paramref name="drawnHeight"/>.
    /// </summary>
    public float DrawnHeight(WorldObject o) => drawnHeight(o);

    /// <summary>The object's own position height.</summary>
    public static float InPlay(WorldObject o) => o.Position.Y;
}

/// <summary>
/// The party-entrance queries: the interior a point falls in, free space in the object grid,
/// members' model lifts and their filing in the grid.
/// </summary>
public sealed class WalkPartyEntrySeams(
    WalkLevel level,
    ObjectWorld world,
    CreatureTable creatures,
    Physics.IGround ground,
    Func<WorldObject, float>? drawnHeight = null) : QUAVIRA.Core.PartyMovement.IPartyEntrySeams
{
    /// <summary>
    /// With no height function supplied, every drawn height reads as 0.
    /// </summary>
    private readonly WalkObjectSpaceSeams _space = new(level, drawnHeight ?? (_ => 0f));

    public Physics.IGround Ground => ground;

    /// <summary>The interior a position falls in (0 = exterior).</summary>
    public int InteriorAt(Vec3 at) => _space.Interior(level.AreaAt(at));

    /// <summary>ObjectSpace.IsFree over the world's grid.</summary>
    public bool SpaceFree(Vec3 at, float margin, int interior)
        => Encounters.ObjectSpace.IsFree(at, margin, interior, world.Grid, creatures, _space);

    /// <summary>The member's model lift.</summary>
    public float ModelLift(int member) => world.CreatureObjects[member].ModelLift;

    /// <summary>Takes the member out of the grid.</summary>
    public void Unfile(int member)
        => world.Grid.Remove(world.CreatureObjects[member], creatures[member].Position);

    /// <summary>Files the member in the grid at its position and re-pins its collision base.</summary>
    public void Refile(int member)
    {
        // Unfile removes the member under its current position. So Unfile must run before the
        // position changes and Refile after, or the grid keeps a stale entry.
        var wo = world.CreatureObjects[member];
        world.Grid.Add(wo, creatures[member].Position);
        wo.SetCollisionBase(creatures[member].Position);
    }
}

/// <summary>
/// The party movement seams: area and leaf queries, water, the mover's ground and moves, turning,
/// sounds, fall damage, encounters, fades and latches.
/// </summary>
public sealed class WalkPartySeams(
    WalkLevel level,
    WalkMoveSeams world,
    WorldMover mover,
    IAnimationSets animations) : IPartySeams, IWaterQueries, IMarchingSeams, Camera.IViewSeams
{
    /// <summary>The physics frame moves run in.</summary>
    public PhysicsFrame Physics { get; set; }

    public int AreaAt(Vec3 position) => level.AreaAt(position);
    public int LeafContents(int area, Vec3 point) => level.LeafContents(area, point);
    public double BspWaterY(Vec3 point) => world.BspWaterY(point);
    public bool IsUnderTerrainWater(Vec3 point, out float surface) => world.IsUnderTerrainWater(point, out surface);
    public IGround Ground => mover;
    public void Move(MoveRequest request) => mover.Move(request, Physics);

    /// <summary>
    /// Heading steering, supplied from outside; without it a turn yields 0.
    /// </summary>
    public Func<int, int, int>? Rotate { get; set; }

    /// <summary>
    /// With no Rotate set, every turn yields 0.
    /// </summary>
    public int TurnTowards(int slot, int heading) => Rotate?.Invoke(slot, heading) ?? 0;

    /// <summary>Ship turning.</summary>
    public ShipTurning? Ships { get; set; }

    public void SteerShip(int host, float heading) => Ships?.Rotate(host, heading);

    /// <summary>Called after a move, once the pushed boxes' extensions have followed.</summary>
    public Action<int, int>? Followed { get; set; }

    public void AfterMove(int member, int host)
    {
        // Carried items and chest monsters follow the pushed boxes before Followed is told of the
        // move.
        Extensions?.Pushed(mover.PushList);
        Followed?.Invoke(member, host);
    }

    /// <summary>The walk's carry registry, fed with the mover's pushes after each move.</summary>
    public WalkObjectExtensions? Extensions { get; set; }

    /// <summary>The movement-sound chooser.</summary>
    public MovementSounds? Movement { get; set; }

    /// <summary>The walk's world sounds.</summary>
    public WorldSounds? Sounds { get; set; }

    public void MovementSound(MovementSoundFacts facts) => Movement?.Choose(facts);

    /// <summary>A fall's sound: a creature sound for the member when kind is 1, else a sound at
    /// the given point.</summary>
    public void FallSound(int sound, int kind, int member, Vec3? where)
    {
        // When kind is not 1 and no point is given, no sound plays.
        if (kind == 1) Sounds?.Creature(sound, member);
        else if (where is { } at) Sounds?.Point(sound, at);
    }

    /// <summary>The fall damage.</summary>
    public FallDamage? Falls { get; set; }

    public void FallDamage(int member, int drop, int area) => Falls?.Apply(member, drop, area);

    /// <summary>The animation data sets.</summary>
    public IAnimationSets Animations => animations;

    /// <summary>The walk's random encounter gate.</summary>
    public Action<int>? Encounter { get; set; }
    public void RandomEncounter(int member) => Encounter?.Invoke(member);

    public void OrdersCleared(int member)
    {
    }

    /// <summary>The fade channel: member, direction, level, limit and time.</summary>
    public Action<int, int, int, int, int>? Fade { get; set; }
    public void SetFade(int member, int direction, sbyte level1, sbyte limit, short time)
        => Fade?.Invoke(member, direction, level1, limit, time);

    /// <summary>Passes a member's latch release on to <see cref="LatchLetGo"/>.</summary>
    public void LatchTold(int member) => LatchLetGo?.Invoke(member);
    public Action<int>? LatchLetGo { get; set; }

    public void RemoteView(Camera.CameraState camera, Physics.Creature man) { }

    public void SmartView(Camera.CameraState camera, Physics.Creature man) { }
}
