using QUAVIRA.Core;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.World;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// The scene to draw. It simulates nothing; it only exposes the state the
/// <c>WalkWorld</c> left behind, as the <c>SceneFrame</c> the renderer draws from.
/// </summary>
public sealed partial class WalkScene
{
    /// <summary>The range, on either axis, within which bodies are drawn, in world units.</summary>
    public const float DrawRange = 12000f;

    /// <summary>The most made items a frame holds.</summary>
    public const int MostMadeDrawn = 544;

    /// <summary>The most hung items a frame holds.</summary>
    public const int MostHungDrawn = 256;

    /// <summary>The most made creatures drawn at a time.</summary>
    private const int MostMadeCreaturesDrawn = 64;

    /// <summary>The number of creature slots a level can have.</summary>
    private const int CreatureSlots = 4096;

    /// <summary>The most effect pieces a frame holds.</summary>
    private const int EffectPiecesDrawn = 2176;

    /// <summary>The hanging points a body has.</summary>
    private const int HungPartsPerBody = 32;

    public const int DrawnFurther = 2;

    /// <summary>
    /// The range past which far objects are not drawn at all.
    /// </summary>
    public const float FarRange = 65536f;

    // The camera's fixed zoom.
    private const float Zoom = 2f;

    private const int FullLight = 31;

    private readonly QUAVIRA.Core.Composition.WalkWorld _world;
    private readonly int _partyCount;

    /// <summary>The models of the party's members, in member order.</summary>
    private readonly List<int> _modelIds;

    /// <summary>
    /// The level's creatures: their slot, model and frame.
    /// </summary>
    private readonly List<(int Objects, int Model, int FrameIndex)> _creatures = [];

    /// <summary>
    /// The level's props, in order: plants, then objects.
    /// </summary>
    private readonly List<(int Model, QUAVIRA.Core.Physics.WorldObject Body, QUAVIRA.Core.Mat3 Attitude)> _props = [];

    private readonly SceneObject[] _objects;
    private readonly SceneBspPlacement[] _placements;
    private readonly unsafe SceneObject* _objectsAt;
    private readonly unsafe SceneBspPlacement* _placementsAt;
    private readonly SceneBspModel[] _models;
    private readonly unsafe SceneBspModel* _modelsAt;

    private readonly int _spoke;

    // The model index of each interior, by its index in the level's list.
    private readonly int[] _interiorBsp;

    /// <summary>The drawn model of each item model, -1 where it has none.</summary>
    private readonly int[] _itemModelIds;
    private readonly int _trees;

    // Made objects, their carried items and their spell effects draw from id
    // ranges (laid out in the constructor).
    private readonly int _madeIdBase;
    private readonly int _hungIdBase;
    private readonly int _effectIdBase;

    /// <summary>
    /// The model of an effect piece, by file name.
    /// </summary>
    private readonly Dictionary<string, int> _effectModelIds = [];

    private readonly int _madeCreatureIdBase;

    /// <summary>
    /// The names of the drawn models, by model index, in the order they were first named.
    /// </summary>
    private readonly List<string> _names;

    private readonly Func<PartyMember, IReadOnlyList<QUAVIRA.Core.Fight.ItemKind>, QUAVIRA.Runner.Screens.MemberLook?> _dress;
    private readonly Func<int, int, QUAVIRA.HostApi.SceneFit> _helmFit;
    private readonly Func<int, string> _creatureModelOf;
    /// <summary>
    /// These are the bodies drawn as hung items this frame. MadeItems skips them.
    /// </summary>
    private readonly HashSet<QUAVIRA.Core.Physics.WorldObject> _hung = [];
    /// <summary>
    /// These map a hung item's pick id to its tag. They are rebuilt each frame.
    /// </summary>
    private readonly Dictionary<int, uint> _hungTags = [];
    /// <summary>
    /// This is the number of Crates.Made entries already swapped in.
    /// </summary>
    private int _replacedProps;

    /// <summary>The fully bright bit of a body's light flags.</summary>
    private const byte FullBrightFlag = 2;

    /// <summary>
    /// The world units a model unit is scaled by.
    /// </summary>
    private const float WorldPerBspUnit = 16f;

    /// <summary>
    /// Four 16-bit counters fill one ulong.
    /// </summary>
    internal const int MostPhases = 4;
    private const int MostSpritesDrawn = 36104;

    private const int EffectSpritesEach = 64;

    private const int PropParticlesDrawn = 4096;

    private const int MostLightsDrawn = 64;

    /// <summary>
    /// The intensity of an effect's light.
    /// </summary>
    private const float LightIntensity = 5f;
    /// <summary>
    /// These are allocated pinned so their pointers can be handed to the renderer.
    /// </summary>
    private readonly SceneSprite[] _sprites = GC.AllocateArray<SceneSprite>(MostSpritesDrawn, pinned: true);
    private readonly SceneLight[] _lights = GC.AllocateArray<SceneLight>(MostLightsDrawn, pinned: true);
    private readonly SceneBitmap[] _bitmaps = GC.AllocateArray<SceneBitmap>(32, pinned: true);

    private unsafe SceneSprite* _spritesAt;
    private unsafe SceneLight* _lightsAt;
    private unsafe SceneBitmap* _bitmapsAt;

    // The polygon groups a dressed member takes from its body rather than
    // from its look.
    private const uint EyeGroups = 480u;
    /// <summary>
    /// These are the cached looks by slot: the key they were made from, the look and its model
    /// index.
    /// </summary>
    private readonly Dictionary<int, (int Key, QUAVIRA.Runner.Screens.MemberLook Look, int Object)> _looks = [];

    /// <summary>
    /// The drawn model of each hung item, by its file name.
    /// </summary>
    private readonly Dictionary<string, int> _hungModelIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The range of worn inventory slots.</summary>
    private const int WornFirst = 60, WornEnd = 78;

    /// <summary>
    /// The most shadows and shadow corners a frame holds.
    /// </summary>
    private const int MostShadowsDrawn = 4096, MostShadowCornersDrawn = 16384;

    /// <summary>
    /// The shadows the frame hands the renderer, and their corners.
    /// </summary>
    private readonly SceneShadow[] _shadows = GC.AllocateArray<SceneShadow>(MostShadowsDrawn, pinned: true);
    private readonly SceneShadowVertex[] _shadowCorners = GC.AllocateArray<SceneShadowVertex>(MostShadowCornersDrawn, pinned: true);
    /// <summary>
    /// The two arrays' addresses. They are pinned, so an address holds past its fixed block.
    /// </summary>
    private unsafe SceneShadow* ShadowsAt { get { fixed (SceneShadow* at = _shadows) return at; } }
    private unsafe SceneShadowVertex* ShadowCornersAt { get { fixed (SceneShadowVertex* at = _shadowCorners) return at; } }
    /// <summary>
    /// These are scratch lists, cleared and reused for each creature's shadow.
    /// </summary>
    private readonly List<SceneShadowVertex> _corners = [];
    private readonly List<int> _polygons = [];

    /// <summary>
    /// The shadow layer, made at the first draw that needs one.
    /// </summary>
    private CreatureShadows? _shadowLaying;

    /// <summary>
    /// The standard scene: the party, the level's creatures, its plants and
    /// objects, and the spell effects.
    /// </summary>
    public WalkScene(QUAVIRA.Core.Composition.WalkWorld world, WalkStart start)
    {
        _world = world;
        _spoke = start.Game.Spoke;
        _partyCount = start.MemberModels.Count;
        var names = _names = [];
        _creatureModelOf = start.CreatureModelOf;

        _dress = start.MemberLook;
        _helmFit = start.HelmFitOf;

        _modelIds = start.MemberModels.Select(n => NameOf(n ?? "")).ToList();

        foreach (var (slot, creature) in start.CreatureModels)
            _creatures.Add((slot, NameOf(creature.ModelName), creature.Frame));

        var prop = 0;
        // Each placed plant that has a model, and then each object, takes the next PlacedProps
        // entry. PlacedProps must list the bodies in that same order, without the plants that have
        // no model.
        foreach (var foliage in start.Foliage)
            if (foliage.ByKind[world.FoliageKinds[foliage.Record]] is { } plant)
                _props.Add((NameOf(plant.ModelName), world.PlacedProps[prop++], Matrix(plant.Angles)));

        // Props below this index are plants. PropLight relies on this to give them terrain light.
        _trees = _props.Count;
        foreach (var worldObject in start.Objects)
            _props.Add((NameOf(worldObject.ModelName), world.PlacedProps[prop++], Matrix(worldObject.Angles)));
        // An empty model name maps to -1, which means the item is never drawn.
        _itemModelIds = start.ItemModels.Select(n => n.Length == 0 ? -1 : NameOf(n)).ToArray();
        foreach (var file in EffectModels.Files.Values.Append("models/efx/burncoll.mdl")
            .Append("models/efx/fireball.mdl").Append("models/efx/meteor.mdl")
            .Append("models/efx/iceball.mdl").Append("models/efx/viper.mdl")
            .Append("models/efx/gfdrag.mdl").Distinct())
            _effectModelIds[file] = NameOf(file);
        // This names every member's look and hung models at load, before the first frame is built.
        NameTheLooks();

        // Ids below this are the party's slots, then the level's creatures, then the props. It
        // must be computed after _props is filled.
        _madeIdBase = _partyCount + _creatures.Count + _props.Count;
        // This is the same list the constructor fills, not a copy. Names added later for smashed
        // props, made creatures and looks appear in ModelNames with the indices already handed
        // out.
        ModelNames = names;
        var interiors = new List<string>();
        interiors.AddRange(start.Level.Interiors.Interiors.Select(p => p.Name));
        BspNames = new QUAVIRA.Runner.Walk.NameIndex<string>(interiors);
        // Each interior is its own model index.
        _interiorBsp = Enumerable.Range(0, BspNames.Count).ToArray();
        // Made item ids are the made base plus the item's slot, so a made item slot must stay
        // below 5120 or its id runs into the hung range.
        _hungIdBase = _madeIdBase + 5120;
        // Hung ids are the hung base plus a parent id times 32 plus the part. Parents below the
        // made base fit in this span. For example, 4 members, 10 creatures and 100 props give a
        // made base of 114, a hung base of 5234, an effect base of 5234 + 114 × 32 = 8882, and a
        // made creature base of 8882 + 2176 = 11058.
        _effectIdBase = _hungIdBase + _madeIdBase * HungPartsPerBody;
        _madeCreatureIdBase = _effectIdBase + EffectPiecesDrawn;
        _objects = GC.AllocateArray<SceneObject>(
            _madeIdBase + MostMadeDrawn + MostHungDrawn + EffectPiecesDrawn + MostMadeCreaturesDrawn,
            pinned: true);
        _placements = GC.AllocateArray<SceneBspPlacement>(BspNames.Count, pinned: true);
        // Every moving model the level's events carry.
        _models = GC.AllocateArray<SceneBspModel>(Math.Max(1, (_world.Events?.Doors.Values.Sum(d => d.Models.Length)) ?? 0), pinned: true);
        _far = GC.AllocateArray<SceneObject>(Math.Max(1, _creatures.Count + _props.Count), pinned: true);
        unsafe
        {
            // The arrays are allocated pinned, so they never move. The pointers taken here stay
            // valid after the fixed blocks end.
            fixed (SceneObject* p = _objects)
            fixed (SceneBspPlacement* b = _placements)
            fixed (SceneBspModel* m = _models)
            fixed (SceneObject* f = _far)
            {
                _objectsAt = p;
                _placementsAt = b;
                _modelsAt = m;
                _farAt = f;
                PinEffectBuffers();
            }
        }

        (_water, _waterArrays) = Water(start.Level.Water);
        var interiorList = start.Level.Interiors.Interiors;
        for (var i = 0; i < _placements.Length; i++)
            _placements[i] = new SceneBspPlacement(i, Vec3(interiorList[i].Origin),
                interiorList[i].Box.MinX, interiorList[i].Box.MinZ, interiorList[i].Box.MaxX, interiorList[i].Box.MaxZ);
    }

    /// <summary>
    /// Swaps the body of a prop that was replaced by a made one for the made
    /// body, model and attitude.
    /// </summary>
    private void ReplaceSmashedProps()
    {
        // _replacedProps counts entries of Crates.Made already handled. This works only while that
        // list is appended to and never reordered or shrunk.
        while (_replacedProps < _world.Crates.Made.Count)
        {
            var made = _world.Crates.Made[_replacedProps];
            // A made entry whose slot matches no prop is still counted and is never tried again.
            var at = _props.FindIndex(p => p.Body.Slot == made.Slot);
            var element = _names.IndexOf(made.ModelName);
            if (element < 0)
            {
                element = _names.Count;
                _names.Add(made.ModelName);
            }
            if (at >= 0)
                _props[at] = (element, made.Body, Matrix(made.Angles));
            _replacedProps++;
        }
    }

    /// <summary>
    /// The models this renderer loads, by model index.
    /// </summary>
    public IReadOnlyList<string> ModelNames { get; }
    public IReadOnlyList<string> BspNames { get; }

    /// <summary>
    /// The interiors' placements and boxes.
    /// </summary>
    public IReadOnlyList<SceneBspPlacement> Placements => _placements;

    /// <summary>
    /// The party's leader, who the camera follows.
    /// </summary>
    public SceneObject Leader => Creature(slot: 0, _world.World.CreatureObjects[0]);

    /// <summary>
    /// The vertical distance the camera holds above the leader.
    /// </summary>
    public float ViewHeight => _world.Camera.Position.Y - _world.World.CreatureObjects[0].Creature!.Position.Y;

    /// <summary>
    /// The tag of the body a pick names; 0 where the pick names none.
    /// </summary>
    public uint TagOf(int pick)
    {
        // The ranges are tested from the top down. The effect test below is open-ended, so made
        // creatures, whose range lies above it, must be caught first. Picks that ScenePick marks
        // as model picks skip every id range and go to the model branch.
        if (pick >= _madeCreatureIdBase && pick < _madeCreatureIdBase + CreatureSlots
            && !ScenePick.IsBspModel(pick))
            return QUAVIRA.Core.World.ObjectRef.Creature(pick - _madeCreatureIdBase).Value;
        // An effect piece has no tag.
        if (pick >= _effectIdBase && !ScenePick.IsBspModel(pick))
            return 0;
        // A hung item resolves to its own tag, or else to its carrier's.
        if (pick >= _hungIdBase && !ScenePick.IsBspModel(pick))
            return _hungTags.TryGetValue(pick, out var itemTag) ? itemTag : TagOf((pick - _hungIdBase) / HungPartsPerBody);
        if (ScenePick.IsBspModel(pick))
        {
            var placement = ScenePick.BspOf(pick);
            if (_world.Events?.Doors.TryGetValue(placement, out var entities) == true)
                foreach (var e in entities.Entities)
                    if (e.Model == ScenePick.ModelOf(pick) && e.Model != 0 && e.Type > 0)
                        return unchecked((uint)(int.MinValue | placement << 16 | e.EntityId & 0xFFFF));
            return 0;
        }
        if (pick < 0)
            return 0;
        if (pick < _partyCount + _creatures.Count)
            return QUAVIRA.Core.World.ObjectRef.Creature(
                pick < _partyCount ? pick : _creatures[pick - _partyCount].Item1).Value;
        if (pick >= _madeIdBase)
            return QUAVIRA.Core.World.ObjectRef.Item(pick - _madeIdBase).Value;
        var propIndex = pick - _partyCount - _creatures.Count;
        return propIndex < _props.Count ? _props[propIndex].Body.ObjectTag : 0;
    }

    /// <summary>
    /// The draw slot of a made item.
    /// </summary>
    public int MadeItemPick(int slot) => _madeIdBase + slot;

    /// <summary>
    /// The scene this frame draws: the party, the level's creatures, the made
    /// creatures, the props, the made items and the effects.
    /// </summary>
    public unsafe SceneFrame Build(uint timeMs)
    {
        var camera = _world.Camera;
        var count = 0;
        // Both sets hold only this frame's hung items. Stale entries would hide loose items or
        // give old tags to picks.
        _hung.Clear();
        _hungTags.Clear();

        // The party's members, with their hung and worn items.
        for (var slot = 0; slot < _partyCount; slot++)
            if (_world.World.CreatureObjects.TryGetValue(slot, out var body))
            {
                var look = Look(slot);
                _objects[count++] = Creature(slot, body, look);
                count = Hung(count, new SceneObjectId(slot), body);
                count = Worn(count, slot, body, look);
            }

        // This swaps in any smashed bodies before the prop loop, so a replaced prop is drawn with
        // its made model in the same frame.
        ReplaceSmashedProps();
        var eye = camera.Position;

        for (var creature = 0; creature < _creatures.Count; creature++)
        {
            var (slot, model, _) = _creatures[creature];
            if (_world.World.CreatureObjects.TryGetValue(slot, out var body) && Near(body.Position, eye))
            {
                _objects[count++] = new(new SceneObjectId(_partyCount + creature), SceneObjectKind.Creature,
                    model, Vec3(body.Position), Turned(body), body.Frame, 0, body.Visible != 0, body.Light, 0,
                    SceneObjectId.None, -1, Phases(body), Hidden(body), default, false);
                count = Hung(count, new SceneObjectId(_partyCount + creature), body);
            }
        }

        count = MadeCreatures(count, eye);

        var propsFirst = _partyCount + _creatures.Count;
        for (var prop = 0; prop < _props.Count; prop++)
        {
            var (model, body, attitude) = _props[prop];
            if (Near(body.Position, eye) && _world.ItemObjects.Exists(body.Slot))
            {
                var tag = new ObjectRef(body.ObjectTag);
                var objKind = tag.IsItem ? SceneObjectKind.Item : SceneObjectKind.Prop;
                _objects[count++] = new(new SceneObjectId(propsFirst + prop),
                    objKind, model, Vec3(body.Position), Matrix(attitude), body.Frame, 0, body.Visible != 0,
                    PropLight(prop, body), 0, SceneObjectId.None, -1, Phases(body), Hidden(body), default, FullyLit(body));
            }
        }
        // This must come after every Hung call of the frame. _hung then holds all carried bodies,
        // and an item being carried is not drawn a second time as a loose item.
        count = MadeItems(count, eye);
        count = Effects(count, eye);

        var area = _world.Published.CameraArea;
        // This is -1 where the camera area is negative or past the interior list.
        var interior = area >= 0 && area < _interiorBsp.Length ? _interiorBsp[area] : -1;
        // The atmosphere is derived from the published frame's fields: the sky kind, the wave
        // phase, and whether the camera is under water.
        var published = _world.Published;
        var atmosphere = new SceneAtmosphere(default, 0, (int)_world.Simulation.Clock.Hhmm)
        {
            WavePhase = published.WavePhase,
            SkyType = published.SkyType,
            Underwater = published.Underwater,
        };
        var sky = QUAVIRA.Runner.Walk.SkyScene.With(in atmosphere, _world.Sky);
        // This reads only the objects written this frame, up to count.
        var (shadows, shadowCorners) = Shadows(count);
        return new(timeMs, _spoke, interior, Camera(camera), sky,
            _objectsAt, count, _placementsAt, _placements.Length, _modelsAt, MovedModels())
        {
            FarObjects = _farAt, FarObjectCount = FarObjects(eye), Sprites = _spritesAt, SpriteCount = Sprites(eye, camera),
            Bitmaps = _bitmapsAt, BitmapCount = Bitmaps(), Lights = _lightsAt, LightCount = Lights(eye),
            Shadows = ShadowsAt, ShadowCount = shadows, ShadowVertices = ShadowCornersAt, ShadowVertexCount = shadowCorners,
            Water = _water, PartyCount = _partyCount,
        };
    }

    /// <summary>
    /// Whether a body's light flags carry the fully bright bit.
    /// </summary>
    private static bool FullyLit(QUAVIRA.Core.Physics.WorldObject body) =>
        (body.LightFlags & FullBrightFlag) != 0;

    private sbyte PropLight(int prop, QUAVIRA.Core.Physics.WorldObject body)
    {
        // A tree takes its light from the terrain tile under it. A result of 0 falls back to the
        // body's own light.
        if (prop < _trees && _world.Terrain is { } terrain
            && TreeLight.Of(terrain, body.TileX, body.TileZ, _world.Sky.LightAdjust) is var treeLight and not 0)
            return treeLight;
        return body.Light;
    }

    /// <summary>
    /// The far objects: creatures then props past the draw range but within
    /// <see cref="FarRange"/>.
    /// </summary>
    private int FarObjects(QUAVIRA.Core.Vec3 eye)
    {
        var count = 0;

        for (var creature = 0; creature < _creatures.Count; creature++)
            if (_world.World.CreatureObjects.TryGetValue(_creatures[creature].Item1, out var body)
                && !Near(body.Position, eye) && Within(body.Position, eye, FarRange))
                _far[count++] = new(new SceneObjectId(_partyCount + creature), SceneObjectKind.Creature, _creatures[creature].Item2,
                    Vec3(body.Position), Turned(body), body.Frame, 0, body.Visible != 0, body.Light, 0,
                    SceneObjectId.None, -1, Phases(body), Hidden(body), default, false);

        var createdFirst = _partyCount + _creatures.Count;
        for (var prop = 0; prop < _props.Count; prop++)
        {
            var (model, body, attitude) = _props[prop];
            if (!Near(body.Position, eye) && Within(body.Position, eye, FarRange) && _world.ItemObjects.Exists(body.Slot))
            {
                var tag = new ObjectRef(body.ObjectTag);
                var objKind = tag.IsItem ? SceneObjectKind.Item : SceneObjectKind.Prop;
                _far[count++] = new(new SceneObjectId(createdFirst + prop),
                    objKind, model, Vec3(body.Position), Matrix(attitude), body.Frame, 0, body.Visible != 0,
                    PropLight(prop, body), 0, SceneObjectId.None, -1, Phases(body), Hidden(body), default, FullyLit(body));
            }
        }

        return count;
    }

    /// <summary>The pinned far object buffer (set in the constructor).</summary>
    private readonly SceneObject[] _far;
    private readonly unsafe SceneObject* _farAt;

    /// <summary>The water the frame points at, and the pinned arrays behind it.</summary>
    private readonly SceneWater _water;
    /// <summary>
    /// This holds the pinned water arrays so they stay alive while _water points into them.
    /// </summary>
    private readonly (SceneWaterTile[] Tiles, SceneWave[] Waves) _waterArrays;

    /// <summary>
    /// The water the renderer reads: a tile is dry where the map's byte is
    /// zero or off the map, and flips where its low bit is set and its three
    /// lower neighbours are wet.
    /// </summary>
    private static unsafe (SceneWater Water, (SceneWaterTile[] Tiles, SceneWave[] Waves) Arrays) Water(
        QUAVIRA.Core.Physics.TerrainWater water)
    {
        // The product is taken as a long so a large row times width cannot overflow. Indexes
        // outside the array read as 0.
        byte At(int x, int z) => (long)z * water.Width + x is var index and >= 0 && index < water.Water.Length
            ? water.Water[index] : (byte)0;
        var tiles = GC.AllocateArray<SceneWaterTile>(Math.Max(1, water.Width * water.Height), pinned: true);
        var waves = GC.AllocateArray<SceneWave>(Math.Max(1, water.Tables.Length), pinned: true);

        for (var z = 0; z < water.Height; z++)
            for (var x = 0; x < water.Width; x++)
            {
                var value = At(x, z);
                var flips = (value & 1) != 0 && At(x - 1, z) != 0 && At(x, z - 1) != 0 && At(x - 1, z - 1) != 0;
                // A value of 0 stays 0, 7 or more becomes 1, and 1 to 6 are kept. For example, 3
                // stays 3 and 9 becomes 1.
                tiles[z * water.Width + x] = new((byte)(value == 0 ? 0 : value >= 7 ? 1 : value),
                    flips);
            }

        var tables = water.Tables;
        for (var index = 0; index < tables.Length; index++)
            waves[index] = new((float)tables[index].Base, (float)tables[index].Amplitude,
                tables[index].SpeedX, tables[index].SpeedZ);
        fixed (SceneWaterTile* tilesAt = tiles)
        fixed (SceneWave* wavesAt = waves)
            return new(new(water.Width, water.Height, tilesAt, wavesAt, water.Tables.Length), new(tiles, waves));
    }

    /// <summary>
    /// The made items in range that are visible and not hung: an item in
    /// flight is drawn at its missile's orientation.
    /// </summary>
    private int MadeItems(int count, QUAVIRA.Core.Vec3 eye)
    {
        foreach (var made in _world.ItemObjects.Made)
        {
            // Made items stop once the object buffer is full. The ones left over are not drawn
            // this frame.
            if (count >= _objects.Length)
                break;
            var body = made.Body;
            if (Near(body.Position, eye) && body.Visible != 0 && !_hung.Contains(body))
            {
                var model = ItemModel(made.Kind);
                if (model >= 0)
                {
                    // An item in flight takes the orientation of the active missile that carries
                    // its body. Any other item is turned about Y by its heading only.
                    var attitude = _world.Deeds.Launcher?.Flight.Missiles.Slots.FirstOrDefault(s => s.Active && ReferenceEquals(s.Body?.Object, body))?.Body?.Orientation
                        ?? Matrix(new Vec3(0, body.Heading, 0));
                    _objects[count++] = new(new SceneObjectId(_madeIdBase + made.Slot), SceneObjectKind.Item, model,
                        Vec3(body.Position), Matrix(attitude), 0, 0, true, body.Light, 0,
                        SceneObjectId.None, -1, 0, 0, default, false);
                }
            }
        }

        return count;
    }

    /// <summary>
    /// The level's made creatures in range, with their hung items.
    /// </summary>
    private int MadeCreatures(int count, QUAVIRA.Core.Vec3 eye)
    {
        foreach (var slot in _world.MadeCreatures)
            if (count < _objects.Length && _world.World.CreatureObjects.TryGetValue(slot, out var body)
                && body.Creature is { } creature && Near(body.Position, eye)
                && _creatureModelOf.Invoke((int)creature.Kind) is { Length: > 0 } name)
            {
                var element = _names.IndexOf(name);
                if (element < 0)
                {
                    element = _names.Count;
                    _names.Add(name);
                }
                var sceneId = new SceneObjectId(_madeCreatureIdBase + slot);
                _objects[count++] = new(sceneId, SceneObjectKind.Creature, element, Vec3(body.Position), Turned(body),
                    body.Frame, 0, body.Visible != 0, body.Light, 0, SceneObjectId.None, -1, Phases(body), Hidden(body), default, false);
                count = Hung(count, sceneId, body);
            }
        return count;
    }

    private int ItemModel(int kind)
    {
        var kinds = _world.Inventory.Kinds;
        if (kind <= 0 || kind >= kinds.Count) return -1;
        return ItemModelId(kinds[kind].Model);
    }

    private int ItemModelId(int model) =>
        model >= 0 && model < _itemModelIds.Length ? _itemModelIds[model] : -1;

    // The moving models the events placed: a turning model turns about its
    // pivot, any other moved model translates by its origin.
    private int MovedModels()
    {
        if (_world.Events is not { } events) return 0;
        var count = 0;
        foreach (var (placement, data) in events.Doors)
            for (var i = 1; i < data.Models.Length; i++)
                if (data.Models[i] is { Moves: true } model)
                    if (model.Turns && model.Turn != Mat3.Identity)
                    {
                        // The translation is pivot − pivot·Turn. A point p then lands at (p −
                        // pivot)·Turn + pivot, which turns it about the pivot.
                        var pivot = Scale(model.Pivot);
                        var turn = Times(pivot, model.Turn);
                        _models[count++] = new(placement, i, Matrix(model.Turn),
                            new(pivot.X - turn.X, pivot.Y - turn.Y, pivot.Z - turn.Z));
                    }
                    else if (!model.Turns && model.Origin != default)
                        _models[count++] = new(placement, i, Matrix(Mat3.Identity), Vec3(Scale(model.Origin)));
        return count;
    }

    private static Vec3 Scale(Vec3 v) =>
        new(v.X * WorldPerBspUnit, v.Y * WorldPerBspUnit, v.Z * WorldPerBspUnit);

    // A point times a matrix, row by row.
    private static Vec3 Times(Vec3 v, Mat3 m) => new(
        v.X * m.M00 + v.Y * m.M10 + v.Z * m.M20,
        v.X * m.M01 + v.Y * m.M11 + v.Z * m.M21,
        v.X * m.M02 + v.Y * m.M12 + v.Z * m.M22);

    private SceneObject Creature(int slot, QUAVIRA.Core.Physics.WorldObject body, (QUAVIRA.Runner.Screens.MemberLook Look, int Model)? look = null) =>
        new(new SceneObjectId(slot), SceneObjectKind.Creature, look?.Model ?? _modelIds[slot],
            Vec3(body.Creature!.Position), Matrix(body.Creature.Orientation), 0, 0, body.Visible != 0, FullLight, 0,
            SceneObjectId.None, -1, 0,
            look is { } dressed ? (uint)((int)dressed.Look.HiddenGroups & ~(int)EyeGroups | (int)Hidden(body) & (int)EyeGroups) : 0u,
            default, false);

    /// <summary>
    /// Bodies past <see cref="DrawRange"/>, on either axis, are not drawn.
    /// </summary>
    private static bool Near(QUAVIRA.Core.Vec3 a, QUAVIRA.Core.Vec3 b) => Within(a, b, DrawRange);

    /// <summary>
    /// The range is a square in X and Z. Height is never compared.
    /// </summary>
    private static bool Within(QUAVIRA.Core.Vec3 a, QUAVIRA.Core.Vec3 b, float range) =>
        Math.Abs(a.X - b.X) <= range && Math.Abs(a.Z - b.Z) <= range;

    /// <summary>
    /// A body's texture phase counters, one 16-bit counter each.
    /// </summary>
    internal static ulong Phases(QUAVIRA.Core.Physics.WorldObject body)
    {
        // Four counters of 16 bits fill the 64 bits. Each is cut to its low 16 bits, so 70000 is
        // stored as 4464.
        ulong phases = 0;
        for (var i = 0; i < Math.Min(body.TexturePhases.Length, MostPhases); i++)
            phases = WithPhase(phases, i, body.TexturePhases[i]);
        return phases;
    }

    /// <summary>
    /// One 16-bit counter written at its position among the four.
    /// </summary>
    internal static ulong WithPhase(ulong phases, int i, long phase) =>
        phases | ((ulong)(ushort)phase << 16 * i);

    /// <summary>
    /// A body's hidden polygon groups, one bit a group: a group is hidden
    /// where the body has no entry for it or its entry is zero.
    /// </summary>
    private static uint Hidden(QUAVIRA.Core.Physics.WorldObject body)
    {
        uint hidden = 0;
        var groups = body.PolygonGroups;
        // A body with no group list hides nothing. Otherwise, groups past the list's end are
        // hidden. For example, three nonzero entries hide bits 3 to 31.
        if (groups.Length == 0)
            return 0;
        for (var part = 0; part < HungPartsPerBody; part++)
            if (part >= groups.Length || groups[part] == 0)
                hidden |= 1u << part;
        return hidden;
    }

    private static SceneCamera Camera(CameraState c) =>
        new(Vec3(c.Position), Matrix(c.View), Zoom);

    /// <summary>A rotation matrix from angles: turned about Y, then Z, then X.</summary>
    private static Mat3 Matrix(Vec3 angles)
    {
        var m = QUAVIRA.Core.TrigTables.Game;
        // The turns are applied in the order Y, then Z, then X. Changing the order changes the
        // matrix.
        var rotated = m.TurnY(Mat3.Identity, X87.Chop(angles.Y));

        rotated = m.TurnZ(rotated, X87.Chop(angles.Z));

        return m.TurnX(rotated, X87.Chop(angles.X));
    }

    // The drawn matrix of a body: its own matrix where it rocks, its
    // creature's otherwise.
    private static SceneMatrix Turned(QUAVIRA.Core.Physics.WorldObject body) =>
        Matrix(DrawnTurning.Rocks(body) ? body.Orientation : body.Creature!.Orientation);

    private static SceneMatrix Matrix(Mat3 m) => new(m.M00, m.M01, m.M02, m.M10, m.M11, m.M12, m.M20, m.M21, m.M22);

    private static readonly SceneMatrix Unturned = new(
        1, 0, 0,
        0, 1, 0,
        0, 0, 1);

    private static SceneVec3 Vec3(Vec3 v) => new(v.X, v.Y, v.Z);

    private unsafe void PinEffectBuffers()
    {
        fixed (SceneSprite* sprites = _sprites)
        fixed (SceneLight* lights = _lights)
        fixed (SceneBitmap* bitmaps = _bitmaps)
        {
            _spritesAt = sprites;
            _lightsAt = lights;
            _bitmapsAt = bitmaps;
        }
    }

    /// <summary>
    /// The plasma bitmaps the frame's effects reference.
    /// </summary>
    private unsafe int Bitmaps()
    {
        var plasmas = _world.Effects.Table.Plasmas;
        for (var i = 0; i < plasmas.Length; i++)
        {
            ref var bitmap = ref _bitmaps[i];
            // Each bitmap copies 32 × 32 = 1024 bytes, so every plasma must hold at least that
            // many pixels.
            bitmap.Shades = plasmas[i].Kind == PlasmaKind.Smoke ? SceneBitmapShades.Smoke : SceneBitmapShades.Blood;
            fixed (byte* pixels = &bitmap.Pixels.FixedElementField)
                plasmas[i].Pixels.AsSpan(0, 32 * 32).CopyTo(new Span<byte>(pixels, 32 * 32));
        }

        return plasmas.Length;
    }

    /// <summary>
    /// The spell effects' sprites in range of the camera, then the rain.
    /// </summary>
    private int Sprites(QUAVIRA.Core.Vec3 eye, QUAVIRA.Core.Camera.CameraState camera)
    {
        var count = 0;
        foreach (var sprite in EffectSprites.Of(_world.Effects, camera))
        {
            var at = sprite.Position;
            // Effect sprites are range-tested. Rain drops are added after them with no range test.
            if (count < _sprites.Length && Near(new(at.X, at.Y, at.Z), eye))
                _sprites[count++] = sprite;
        }

        // The weather's rain, behind the effect sprites.
        foreach (var drop in WeatherSprites.Of(_world.Weather.Rain, camera))
            if (count < _sprites.Length)
                _sprites[count++] = drop;
        return count;
    }

    /// <summary>
    /// The lights the effects carry, in range of the camera.
    /// </summary>
    private int Lights(QUAVIRA.Core.Vec3 eye)
    {
        var count = 0;
        foreach (var plasma in _world.Effects.Seams.Lights)
        {
            var at = plasma.At;
            // A light outside the draw range is dropped, and lights stop at the buffer's size.
            if (count < _lights.Length && Near(at, eye))
                _lights[count++] = new(new(at.X, at.Y, at.Z), plasma.ObjectReach, plasma.WorldReach, LightIntensity);
        }

        return count;
    }

    /// <summary>
    /// The spell effects' pieces in range, each an object with its own id.
    /// </summary>
    private int Effects(int count, QUAVIRA.Core.Vec3 eye)
    {
        foreach (var piece in EffectPieces.Pieces(_world.Effects))
        {
            if (count >= _objects.Length)
                break;
            if (Near(piece.At, eye))
                _objects[count++] = new(new SceneObjectId(_effectIdBase + 34 * piece.Slot + piece.Part),
                    SceneObjectKind.Effect, _effectModelIds[piece.Model], Vec3(piece.At), Matrix(piece.Turn),
                    piece.Frame, piece.Translucency, true, FullLight, 0, SceneObjectId.None, -1, piece.TexturePhases, 0, default, false);
        }

        return count;
    }

    /// <summary>
    /// The items a body carries in its hanging points: each part with a
    /// known model becomes an object of its own id, and is marked hung
    /// (<see cref="_hung"/>).
    /// </summary>
    private int Hung(int count, SceneObjectId parent, QUAVIRA.Core.Physics.WorldObject body)
    {
        if (body.Attachments is null)
            return count;
        // A body with no attachments draws no hung items, even if it has parts. At most 32 parts
        // are read.
        for (var part = 0; part < body.Parts.Length && part < HungPartsPerBody && count < _objects.Length; part++)
            if (body.Parts[part] is { } child && HungModel(child) is >= 0 and var model)
            {
                _hung.Add(child);
                // The tag is stored under the same id the object gets, so TagOf can resolve a pick
                // of this item.
                _hungTags[_hungIdBase + parent.Value * HungPartsPerBody + part] = child.ObjectTag;
                var fit = QUAVIRA.HostApi.SceneFit.None;
                // Only hanging point 8 takes a helm fit from the body's helm data.
                if (part == 8 && body.HelmData is { } helmData)
                    fit = _helmFit(helmData.Item1, helmData.Item2);
                _objects[count++] = new(new SceneObjectId(_hungIdBase + parent.Value * HungPartsPerBody + part),
                    SceneObjectKind.Item, model, Vec3(child.Position), Matrix(child.Orientation), 0, 0, body.Visible != 0,
                    body.Light, 0, parent, part, 0, 0, fit, false);
            }

        return count;
    }

    /// <summary>
    /// The model of a child part: an attachment's fixed item model, or else
    /// the model of the child's item kind.
    /// </summary>
    private int HungModel(QUAVIRA.Core.Physics.WorldObject child) =>
        (child.ObjectTag & 0xFFFF0000u) == 0x04000000u
            ? ItemModelId(140)
            : ItemModel(_world.ItemObjects.KindOf(child));

    /// <summary>A member's dressed look and its model, made again when the member's looks or worn items change.</summary>
    private (QUAVIRA.Runner.Screens.MemberLook Look, int Model)? Look(int slot)
    {
        var member = _world.Inventory.Members[slot];
        if (member is null)
            return null;
        // The key covers the look's fields and the ids and flags of worn slots 60 to 77. The look
        // is rebuilt only when the key changes.
        var key = HashCode.Combine(member.ModelPicture, member.Likeness, member.LikenessMark, member.HeadItemFlags, member.WisdomTest, member.Ready[0], member.Race, member.Sex);
        (int Key, QUAVIRA.Runner.Screens.MemberLook Look, int Object) entry;
        for (var i = WornFirst; i < WornEnd; i++)
            key = HashCode.Combine(key, member.Items[i].Id, member.Items[i].Flags);
        if (!_looks.TryGetValue(slot, out entry) || entry.Key != key)
        {
            // When no look can be made, the cached entry is dropped and the member is drawn with
            // its plain model.
            if (_dress(member, _world.Inventory.Kinds) is not { } s)
            {
                _looks.Remove(slot);
                return null;
            }
            entry = _looks[slot] = (key, s, NameOf(s.Model));
            // Every hung model of the look is named here, so Worn can index _hungModelIds without
            // a missing key.
            foreach (var i in s.Hung)
                _hungModelIds[i.Model] = NameOf(i.Model);
        }
        return (entry.Look, entry.Object);
    }

    /// <summary>Names every party member's look when the level loads.</summary>
    private void NameTheLooks()
    {
        for (var slot = 0; slot < _partyCount; slot++)
            Look(slot);
    }

    private int NameOf(string name)
    {
        var index = _names.IndexOf(name);
        if (index < 0)
        {
            index = _names.Count;
            _names.Add(name);
        }
        return index;
    }

    /// <summary>
    /// The visible gear of a dressed member: one object for each hung model
    /// whose hanging point carries no part, all at the body's position.
    /// </summary>
    private int Worn(int count, int slot, QUAVIRA.Core.Physics.WorldObject body, (QUAVIRA.Runner.Screens.MemberLook Look, int Model)? look)
    {
        if (look is not { } dressed)
            return count;
        foreach (var item in dressed.Look.Hung)
            if (item.Place < HungPartsPerBody && count < _objects.Length
                && (item.Place >= body.Parts.Length || body.Parts[item.Place] is null)
                && _hungModelIds[item.Model] is var model)
                _objects[count++] = new(new SceneObjectId(_hungIdBase + slot * HungPartsPerBody + item.Place),
                    SceneObjectKind.Item, model, Vec3(body.Position), Unturned,
                    0, 0, body.Visible != 0, FullLight, 0, new SceneObjectId(slot), item.Place, 0, 0, item.Fit, false);
        return count;
    }

    /// <summary>
    /// The shadows of the drawn creatures that carry no parent: each casts
    /// shadow polygons on the land around it.
    /// </summary>
    private (int Count, int Vertices) Shadows(int objectCount)
    {
        // The shadow layer is made at the first frame, from the world's terrain as it is then.
        _shadowLaying ??= new CreatureShadows(_world.AreaAt, _world.DrawnLine, _world.Terrain);
        var count = 0;
        var vertices = 0;
        for (var i = 0; i < objectCount; i++)
        {
            ref var o = ref _objects[i];
            // Only creatures without a parent cast shadows. Hung and worn items cast none.
            if (o.Kind != SceneObjectKind.Creature || !o.Parent.IsNone)
                continue;
            if (BodyOf(o.Id) is not { } body)
                continue;
            _corners.Clear();
            _polygons.Clear();
            _shadowLaying.Add(body.ShadowTexture, body.Creature?.Position ?? body.Position, _corners, _polygons);
            var corner = 0;
            foreach (var sides in _polygons)
            {
                // Once either buffer would overflow, the whole pass stops. A polygon is never
                // split between frames.
                if (count >= _shadows.Length || vertices + sides > _shadowCorners.Length)
                    return (count, vertices);
                _shadows[count++] = new(o.Id, vertices, sides);
                for (var v = 0; v < sides; v++)
                    _shadowCorners[vertices++] = _corners[corner + v];
                corner += sides;
            }
        }

        return (count, vertices);
    }

    /// <summary>The body a creature object names by id.</summary>
    private QUAVIRA.Core.Physics.WorldObject? BodyOf(SceneObjectId id)
    {
        // This is the inverse of the creature id layout. Ids between the level's creatures and the
        // made creature base have no body.
        var slot = id.Value < _partyCount ? id.Value
            : id.Value < _partyCount + _creatures.Count ? _creatures[id.Value - _partyCount].Item1
            : id.Value >= _madeCreatureIdBase ? id.Value - _madeCreatureIdBase
            : -1;
        return slot < 0 ? null : _world.World.CreatureObjects.GetValueOrDefault(slot);
    }
}
