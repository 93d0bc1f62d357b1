using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// One item made in the running game — its number, what it is, the
/// object the world tests, and — for a thing thrown or shot — the
/// flight that carries it.
/// </summary>
public sealed record MadeItem(int Slot, int Kind, WorldObject Body, MissileBody? Missile);

/// <summary>
/// The game's items while it runs: the level's loose things, ones
/// built beside them, the ones a creature hangs on a place the way a
/// helm or a shield is worn — and the world's own records of them:
/// a made item is filed with its slot, model data and motion; a worn
/// thing that comes off is filed as a loose item.
/// </summary>
public sealed class WalkItemObjects : IWorldItemSeams, IAttachedObjectSeams
{
    readonly ObjectWorld _world;
    readonly TerrainRegistry _registry;
    readonly WalkLevel _level;
    readonly WorldMover _mover;
    readonly CreatureTable _table;
    readonly Func<Vec3, Vec3, Vec3> _lineEnd;
    readonly GameRandom _random;
    readonly IReadOnlyList<ItemKind> _kindTable;
    readonly Func<int, ModelAttachments?> _modelAttachments;
    readonly Func<int, IReadOnlyList<int>?> _modelTextureFrames;
    readonly Func<int, int> _modelGroups;
    readonly Dictionary<int, WorldObject> _bodies = new();
    readonly SortedDictionary<int, MadeItem> _made = new();
    readonly Dictionary<WorldObject, int> _kinds = new();

    public LevelObjects Objects { get; } = new();
    /// <summary>
    /// Until this is set, every water surface is at height 0.
    /// </summary>
    public Func<Vec3, double> WaterSurface { get; set; } = _ => 0;

    public WalkItemObjects(StartingGame start,
        IReadOnlyList<ItemKind> items,
        ObjectWorld world,
        TerrainRegistry registry,
        WalkLevel level,
        WorldMover mover,
        CreatureTable table,
        Func<Vec3, Vec3, Vec3> lineEnd,
        GameRandom random)
    {
        _random = random;
        _kindTable = items;
        _modelAttachments = start.ItemAttachments;
        _modelTextureFrames = start.ItemTextureFrames;
        _modelGroups = start.ItemPolygonGroups;
        Objects.First = start.FirstTerrainSlot;
        Attachments = new CreatureAttachments(items, this);
        _world = world;
        _registry = registry;
        _level = level;
        _mover = mover;
        _table = table;
        _lineEnd = lineEnd;
    }

    public CreatureAttachments Attachments { get; }

    /// <summary>Tells the attachments which creature's weapons came off
    /// so the combat side can clear the right one.</summary>
    public Action<int>? WeaponsReset { get; set; }

    /// <summary>Every item made in the running game, and its slot.</summary>
    public IReadOnlyCollection<MadeItem> Made => _made.Values;

    public bool Exists(int slot) => Objects[slot] is not null;

    public int KindOf(WorldObject body)
    {
        if (_kinds.TryGetValue(body, out var kind)) return kind;
        var tag = body.ObjectTag;
        // A body with a registered kind answers from that record. Otherwise its tag counts only
        // when the high 16 bits equal 0x1000, and the low 16 bits give the kind: 0x1000002A gives
        // 42, and any other high half gives -1.
        return (tag & 0xFFFF0000u) == 0x10000000u
            ? (int)(tag & 0xFFFF)
            : -1;
    }

    public WorldObject? Body(int slot) => _bodies.GetValueOrDefault(slot);

    /// <summary>Records <paramref name="body"/> as the level object in
    /// its slot: the lookups see it, its data and placement are kept,
    /// and the terrain list reaches past it.</summary>
    public void File(WorldObject body, Vec3 turn, int data, byte propFlags, float modelHeight)
    {
        var slot = body.Slot;
        _bodies[slot] = body;
        _world.TerrainObjects[slot] = body;
        Objects.Data[slot] = data;
        Objects.Slots[slot] = new LevelObject(body)
        {
            Turn = turn,
            ObjectFlags = (byte)(body.ObjectTag >> TagByteShift),
            PropFlags = propFlags,
            ModelReach = body.ModelRadius,
            ModelHeight = modelHeight,
        };
        // End only grows. Filing slot 7 when End is 5 makes End 8, and filing slot 3 afterwards
        // leaves it at 8.
        Objects.End = slot + 1 > Objects.End ? slot + 1 : Objects.End;
    }

    public MadeItem Create(int kind, Vec3 at, Vec3 turn, bool flies, int mode = 0) =>
        CreateIn(Objects.TakeSlot(), kind, at, turn, flies, mode);

    public MadeItem CreateIn(int slot, int kind, Vec3 at, Vec3 turn, bool flies, int mode = 0)
    {
        // This kind ignores every mode bit, so it is never snapped to the ground and always gets
        // the held flag.
        if (kind == FixedItemKind) mode = 0;
        if ((mode & SnapToGround) != 0)
        {
            // Inside a level area, the ground-adjusted base is used only for an item that was not
            // dropped, and only when it lies lower than the given place. Outside all areas, only a
            // place with Y exactly 0 is moved, with the larger lift.
            if (_level.AreaAt(at) != -1)
            {
                var lifted = _mover.AdjustBase(at, 1);
                if ((mode & Dropped) == 0 && lifted.Y < at.Y) at = lifted;
            }
            else if (at.Y == 0)
                at = _mover.AdjustBase(at, 128);
        }
        var placed = new WorldObject
        {
            Position = at,
            ObjectTag = ObjectRef.Item(slot).Value,
            ObjectFlags = (byte)(Lit | LooseObjectFlags | ((mode & Dropped) == 0 ? Held : 0)),
            Flags108 = ItemKind108,
            ModelRadius = ItemRadius,
            Visible = 1,
            Heading = turn.Y,
            TileX = -1,
            Attachments = kind > 0 && kind < _kindTable.Count
                ? _modelAttachments((int)_kindTable[kind].Model)
                : null,
        };
        placed.CreatePolygonGroups(
            kind > 0 && kind < _kindTable.Count ? _modelGroups((int)_kindTable[kind].Model) : 0);
        _registry.Move(placed, at);
        _world.Grid.Add(placed, at);
        placed.SetCollisionBase(at);
        File(placed, turn, kind, 0, 0);
        var made = new MadeItem(slot, kind, placed, flies
            ? new MissileBody(placed)
            : null);
        _made[slot] = made;
        _kinds[placed] = kind;
        return made;
    }

    public void Remove(int slot)
    {
        // This is read before the terrain entry is removed below. LeftTheWorld fires only for
        // slots that had been filed there.
        var filed = _world.TerrainObjects.ContainsKey(slot);
        if (_bodies.Remove(slot, out var body))
        {
            _world.Grid.Remove(body, body.Position);
            body.Visible = 0;
        }
        _world.TerrainObjects.Remove(slot);
        Objects.Slots.Remove(slot);
        _made.Remove(slot);
        if (filed) LeftTheWorld?.Invoke(slot);
    }

    /// <summary>A level item that left the world — a script removing
    /// it, or a boxed one being opened — is reported by its slot.</summary>
    public Action<int>? LeftTheWorld { get; set; }

    /// <summary>Puts a loose item at the given place and turn.</summary>
    public void Settle(int slot, Vec3 place, Vec3 turn)
    {
        // This does nothing when the slot has no body or no level record.
        if (Body(slot) is not { } body || Objects[slot] is not { } record) return;
        // The grid entry is removed at the old position before the position changes. The body is
        // then added back at the new place.
        _world.Grid.Remove(body, body.Position);
        body.Position = place;
        body.Heading = turn.Y;
        _registry.Move(body, place);
        _world.Grid.Add(body, place);
        body.SetCollisionBase(place);
        record.Turn = turn;
    }

    /// <summary>A box may always be placed where it stands.</summary>
    public bool MayPlace() => true;

    public ILevelAreas? Areas => _level;

    public Vec3 Collide(Vec3 from, Vec3 to) => _lineEnd(from, to);

    /// <summary>A leaf whose contents are the second liquid (lava):
    /// the object takes the surface height plus a float.</summary>
    const int InSecondLiquid = -5;
    const float LavaFloat = 16;

    public bool FloatsOnLava(int bsp, ref Vec3 at)
    {
        if (_level.LeafContents(bsp, at) != InSecondLiquid) return false;
        at = at with { Y = (float)(WaterSurface(at) + LavaFloat) };
        return true;
    }

    public float GroundHeight(Vec3 at, float lift) => _mover.AdjustBase(at, lift).Y;

    public int CreateItemObject(int kind, Vec3 place, Vec3 turn, int mode) =>
        Create(kind, place, turn, false, mode).Slot;

    public void SettleBoxed(int slot, Vec3 place, Vec3 turn) => Settle(slot, place, turn);

    /// <summary>The drop flag pair: a lifted object loses its not-solid
    /// bit; one that landed in water or lava is marked as in liquid.</summary>
    public void MarkDropped(int slot, bool notSolid, bool onLava)
    {
        if (Body(slot) is not { } body) return;
        if (notSolid) body.ObjectFlags = (byte)(body.ObjectFlags & ~NotSolidBit);
        if (onLava) body.State |= PhysicsState.InLiquid;
    }

    public void KeepInstance(int slot, InventoryItem instance)
    {
        if (Objects[slot] is not { } record) return;
        // The record keeps its own copy of the instance, not the caller's object.
        var copy = new InventoryItem();
        copy.CopyFrom(instance);
        record.ExtensionKind = 2;
        record.Instance = copy;
    }

    public void NewItem(int slot)
    {
    }

    public void RemoveObject(int slot) => Remove(slot);

    public int AttachPlaces(int mon) => CreatureBody(mon)?.Attachments?.Count ?? 0;

    public bool Attached(int mon, int place) =>
        CreatureBody(mon) is { } body && place < body.Parts.Length && body.Parts[place] is not null;

    /// <summary>When a helm or a shield falls off, the thing is let go
    /// where it is and given the fall's turn, then settled on the
    /// ground or on lava.</summary>
    public int DropAttached(int mon, int place, int turn)
    {
        // The creature must have a body, and the given place must hold a worn object.
        var body = CreatureBody(mon)!;
        var worn = body.Parts[place]!;
        // The object is taken off the creature before it is adopted as a level item.
        body.Attachments!.TakeOff(body, place);
        var slot = Adopt(worn, false, false).Slot;
        new MissileBody(worn).Turn(0, turn, 0, TrigTables.Game);
        var at = _table[mon].Position;
        var bsp = _level.AreaAt(at);
        // Inside an area, the item's place is cut by the line from the creature's position to
        // where the item is. Outside any area, the item's own position is kept and the ground is
        // sought with the larger lift.
        var settled = bsp == -1 ? worn.Position : Collide(at, worn.Position);
        var ground = GroundHeight(settled, bsp == -1 ? 128 : 1);
        // The ground can only raise the item, never lower it.
        if (settled.Y < ground) settled = settled with { Y = ground };
        // Lava is checked only inside an area.
        if (bsp != -1 && FloatsOnLava(bsp, ref settled)) worn.State |= PhysicsState.InLiquid;
        Settle(slot, settled, new Vec3(0, turn, 0));
        return slot;
    }

    /// <summary>Files an object the creature let go as a level item,
    /// known by the kind in its tag. A carried one keeps the held flag;
    /// a flying flight is made beside it.</summary>
    public MadeItem Adopt(WorldObject loose, bool flies, bool carried)
    {
        // The kind comes straight from the low 16 bits of the tag, without the check on the high
        // bits that KindOf makes.
        var kind = (int)loose.ObjectTag & 0xFFFF;
        var slot = Objects.Adopt(loose);
        // An item that is not carried loses the held flag, so a dropped helm or shield lies loose.
        loose.ObjectFlags = (byte)(carried ? loose.ObjectFlags | Held : loose.ObjectFlags & ~Held);
        loose.Visible = 1;
        loose.TileX = -1;
        _registry.Move(loose, loose.Position);
        _world.Grid.Add(loose, loose.Position);
        loose.SetCollisionBase(loose.Position);
        File(loose, new Vec3(loose.Pitch, loose.Heading, loose.Roll), kind, 0, 0);
        var made = new MadeItem(slot, kind, loose, flies ? new MissileBody(loose) : null);
        _made[slot] = made;
        _kinds[loose] = kind;
        return made;
    }

    public void Detached(int mon, int place, int slot)
    {
    }

    public void ResetWeapon(int mon) => WeaponsReset?.Invoke(mon);

    public float ModelHeight(int mon) => CreatureBody(mon)?.ModelLift ?? 0;

    /// <summary>
    /// A creature without a Mind has no gold, and setting its gold does nothing.
    /// </summary>
    public int NpcGold(int mon) => _table[mon].Mind?.Purse ?? 0;

    public void SetNpcGold(int mon, int gold)
    {
        if (_table[mon].Mind is { } mind) mind.Purse = gold;
    }

    public WorldObject? CreatureBody(int mon) => _world.CreatureObjects.GetValueOrDefault(mon);

    public WorldObject MakeObject(int model)
    {
        var frames = _modelTextureFrames(model);
        var made = new WorldObject
        {
            ObjectFlags = LooseObjectFlags,
            ModelRadius = ItemRadius,
            TileX = -1,
            Attachments = _modelAttachments(model),
            TextureFrames = frames,
            TexturePhases = LevelLoadDraws.PropTextures(frames, _random),
        };
        made.CreatePolygonGroups(_modelGroups(model));
        return made;
    }

    /// <summary>
    /// Unlike MakeObject, this sets no texture frames, no texture phases and no polygon groups.
    /// </summary>
    public WorldObject MakeBareObject(int model) =>
        new()
        {
            ObjectFlags = LooseObjectFlags,
            ModelRadius = ItemRadius,
            TileX = -1,
            Attachments = _modelAttachments(model),
        };

    /// <summary>
    /// Only the kind record is dropped.
    /// </summary>
    public void FreeObject(WorldObject freed) => _kinds.Remove(freed);

    private const byte Lit = 128;
    private const int SnapToGround = 1;
    private const int Dropped = 2;
    private const int FixedItemKind = 196;
    private const byte ItemKind108 = 3;
    private const byte LooseObjectFlags = 2;
    private const byte Held = 1;
    private const byte NotSolidBit = 2;
    private const float ItemRadius = 528;
    private const int TagByteShift = 24;
}
