using QUAVIRA.Content;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Models;
using QUAVIRA.Content.Navigation;
using QUAVIRA.Content.Objects;
using QUAVIRA.Content.Records;
using QUAVIRA.Content.Saves;
using QUAVIRA.Content.Textures;
using QUAVIRA.Content.Triggers;
using QUAVIRA.Core;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Encounters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;
using QUAVIRA.Runner.Assets;
using LevelObjects = QUAVIRA.Content.Objects.LevelObjects;
using ObjectKind = QUAVIRA.Content.Objects.ObjectKind;
using TreasureEntry = QUAVIRA.Core.Items.TreasureEntry;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// Everything a level walk starts from (game-totem spec, Game.Walk slice 3):
/// the persisted contents of one level, decoded and normalized to run slots.
///
/// A level's contents come from its save segment, so monsters keep their recorded
/// slots, records and per-creature template copies. A new game's level can instead
/// be seeded from its object lists (see <see cref="Fresh"/>).
/// </summary>
public static class LevelContents
{
    const string MonsterFile = "D6MONS.DAT", PropFile = "D6PROP.DAT", ItemFile = "D6ITEM.DAT",
        MonsterSoundFile = "D6MONSND.DAT", ModelRoot = "models/", PcFolder = "pc/",
        MonsterFolder = "monster/", PropFolder = "prop/", ItemFolder = "item/";
    const uint StartSeed = 1;
    const string TextureFolder = "EFXGFX/";

    /// <summary>A run slot object's default creation flags.</summary>
    const byte DefaultObjectFlags = 2;

    /// <summary>Lit-at-once (setup: LoadBasicObject bit 7): fully lit on first draw.</summary>
    const byte LitAtOnce = 0x80;

    /// <summary>game totem — Object.cs bit positions the record data maps onto.</summary>
    const byte CollidesObjectBit = 1 << 1, ReachesDownObjectBit = 1 << 2, ItemNotCarriedBit = 1 << 0,
        FullLightObjectBit = 1 << 1; // SetupObject2 bits 1 and 2
    const float HalfHeight = 0.5f;      // resting height (enemy.c: size * 0.5f)
    const float DefaultRadius = 528f;   // 0.25 * 2112 (char.c: modelHeight <= 0 default)
    const float LargeModelRadius = 1024f;   // modelnr 70 special case, char.c:1348
    const float LargestModelRadius = 2048f; // modelnr 120 special case, char.c:1350
    const int LargeModelKind = 70, LargestModelKind = 120;

    private const int AirSpeedScale = 32;

    /// <summary>game-totem macro.h / exe_skill_index_def: skill #13 is swim.</summary>
    private const int SkillIndex = 13;

    /// <summary>The NPC ability indexes readable from a monster record by game data.</summary>
    private const int SpotAbility = 1, SneakAbility = 4, LevelAbility = 7;

    private const int HeadWaterMask = 0x00F9;

    /// <summary>The spoke whose foliage uses the swamp trees.</summary>
    private const int SwampSpoke = 11;

    /// <summary>chunkrender.c:6610 marks every loaded object as drawable.</summary>
    private const byte DefaultVisible = 1;

    /// <summary>
    /// The item type that is exempt from the outdoor lift and is created with
    /// the not-carried bit set.
    /// </summary>
    private const int ExemptItem = 196;

    /// <summary>chunkrender.c:7231, exact+fixup lift under GU_FindItemHeight's first probe.</summary>
    private const float ItemOutdoorLift = 128f;

    /// <summary>
    /// Clone order inside one foliage instance follows this array, and its length is the kind count
    /// given to FoliageDraw.
    /// </summary>
    private static ReadOnlySpan<int> OrdinaryTrees => [1, 2, 3, 4, 231];
    private static ReadOnlySpan<int> SwampTrees => [228, 229, 230];

    /// <summary>
    /// <paramref name="fresh"/> is the level's freshly-seeded list pair (the game-shell's
    /// new-game orchestration seeds it anyway to pose the hero). Supplied, <paramref name="save"/>'s
    /// segment is an - empty - shell the fresh state replaces: every slot comes from the
    /// seeding (objects per D6LVL, creatures per the MON list), with the setup seq always 6.
    /// </summary>
    public static LevelContentsData Load(SaveGame save, IGameFiles files, ExeImage exe,
        GameExeTables tables, IReadOnlyList<BspArea> areas, InteriorMap interiors, LevelObjects? fresh = null)
    {
        // A segment is required even for a fresh load, where it is only a shell.
        LevelSegment segment = save.Segment ?? throw new ContentFormatException("the save has no segment for level " + save.Spoke);
        // The spoke number is padded to two digits: spoke 7 gives SPOKE07, the base of the .FOL
        // and .NAV names.
        string spoke = "SPOKE" + save.Spoke.ToString("00");
        // One cache serves the whole load and stays captured by the PropMaker and Summoned
        // closures. Models parsed here are reused by props and summons created later.
        var models = new ModelCache(files, new TurningModels(files, tables.ClipHulls));

        var props = PropDatabase.Parse(files.Read(PropFile));
        // Tree loading: the spoke's .FOL lists tree entries (kind 5); each one
        // gets a clone per tree kind (1,2,3,4,231, or swamp's 228,229,230),
        // posed at its entry's position and angles.
        var radii = new Dictionary<int, float>();
        var objects = new List<ScenicObject>();
        // Trees are posed before any saved or seeded prop, so tree models claim their radius
        // entries first.
        var (foliage, foliageDraw) = Trees(spoke, files, save.Spoke, props, tables, models, radii);

        // Prop records become run slots posed at their saved position and angles.
        var propKinds = new Dictionary<int, StartingProp>();
        // Shown items (setup.c:2025-2038 seeds) pose kind-3 segment slots alongside the props
        var textureFrames = fresh is null ? Saved(segment, files, props, tables, models, radii, objects, propKinds) : [];

        // The creature list: recorded slots and stats in a save's segment.
        var monsters = MonsterDatabase.Parse(files.Read(MonsterFile));
        var treasure = LevelTreasure.Records(files);
        var sounds = MonsterSoundDatabase.Parse(files.Read(MonsterSoundFile));
        // This must run before FreshEntries, which adds seeded creatures into the same drawn map.
        // For a fresh level the segment is an empty shell, so this loop adds nothing.
        var (creatures, drawn) = Creatures(segment, monsters, sounds, tables, models, treasure);
        var entries = fresh is null ? null : FreshEntries(fresh, files, props, monsters, tables, models,
            radii, objects, propKinds, drawn);

        // A fresh level passes 6 where a saved level passes the segment's creature count.
        return new LevelContentsData(creatures, drawn, fresh is null ? segment.CreatureCount : 6, objects,
            Navigation(spoke, save.Spoke, files, exe, areas, interiors), StartSeed)
        {
            FreshEntries = entries,
            Props = propKinds,
            PropMaker = (record, at, angles) => MakeProp(record, at, angles, props, tables, models, radii),
            Foliage = foliage,
            FoliageDraw = foliageDraw,
            PropTextureFrames = textureFrames,
            Summoned = kind => Template(kind, monsters, sounds, tables, models, treasure),
        };
    }

    /// <summary>
    /// The spoke's foliage instances and draw state: the SPOKEnn.FOL record
    /// count (IndexedLevelObjectRuntime.ObjectCount, the DrawFOL loop bound)
    /// and the enabled tree kinds, one FOLIAGE run per instance (instance
    /// order, clone slot order within). Absent .FOL: no trees at all.
    /// </summary>
    private static (List<ScenicFoliage> Instances, FoliageDraw Draw) Trees(string spoke, IGameFiles files,
        int spokeNumber, RecordTable<PropRecord> props, GameExeTables tables,
        ModelCache models, Dictionary<int, float> radii)
    {
        var instances = new List<ScenicFoliage>();
        // Without a .FOL file there are no instances, a loop bound of 0 and one kind.
        if (!files.Exists(spoke + ".FOL")) return (instances, new FoliageDraw(0, 1));

        int[] kinds = (spokeNumber == SwampSpoke ? SwampTrees : OrdinaryTrees).ToArray();
        IReadOnlyList<ObjectRecord> objects = ObjectListReader.Parse(files.Read(spoke + ".FOL")).Records;
        int treeInstance = 0;
        for (int slot = 0; slot < objects.Count; slot++)
        {
            ObjectRecord entry = objects[slot];
            // Tree entries are the records read with the Patroller kind.
            if (entry.Kind != ObjectKind.Foliage) continue; // only entries with type 5 are trees

            // Instance numbers count trees only, while slot counts every .FOL record. For records
            // [tree, other, tree], slots 0 and 2 get instances 0 and 1, and every clone of one
            // tree shares its instance as slot.
            int instance = treeInstance++;
            // Trees pass true as the first ground argument regardless of mass, while fresh props
            // derive it from mass <= 0.
            instances.Add(new ScenicFoliage(slot, [.. kinds.Select(id => Prop(
                instance, id, props[id], entry.Position, entry.Rotation, 0,
                new GroundRule(true,
                    props[id].Flags.HasFlag(PropFlags.SnapsToBsp),
                    props[id].Flags.HasFlag(PropFlags.FollowsTerrain)),
                DefaultVisible, tables, models, radii)!)]));
        }
        // The draw bound is the full .FOL record count, non-tree records included. For example, 40
        // records on an ordinary spoke give FoliageDraw(40, 5).
        return (instances, new FoliageDraw(objects.Count, kinds.Length));
    }

    private static StartingProp Kind(int record, PropRecord r) => new(record,
        r.Name, (byte)r.Flags, r.Flags2, r.MassBits, r.Sound, r.Flags3,
        r.BrokenProp, r.SmashEffect, r.DragIcon, r.SoundRadius);

    /// <summary>
    /// Restores every persisted saved object: props, and the segment's other
    /// objects (shown items and chests), which render from the item-model table.
    /// </summary>
    private static List<int> Saved(LevelSegment segment, IGameFiles files,
        RecordTable<PropRecord> props, GameExeTables tables, ModelCache models,
        Dictionary<int, float> radii, List<ScenicObject> objects,
        Dictionary<int, StartingProp> kinds)
    {
        // The item file is parsed only when a non-prop object appears. A props-only segment never
        // reads it.
        RecordTable<ItemRecord>? items = null;
        var textureFrames = new List<int>();
        foreach (SegmentObject o in segment.Objects)
        {
            if (o.IsProp)
            {
                PropRecord record = props[o.RecordId];
                var frames = AnimatedTextureFrames(record, files, tables);
                ScenicObject? scenic = Prop(o.Index, o.RecordId, record,
                    o.Position, o.Angles, o.Frame, new(), o.Visible,
                    tables, models, radii, frames);
                // Only props that produce a scenic object contribute texture frames; frames of
                // model-less props are dropped.
                if (scenic is not null) { objects.Add(scenic); textureFrames.AddRange(frames); }
                // The kind is recorded even when Prop returns null, so model-less props keep their
                // slot's kind. A repeated segment index overwrites the earlier kind.
                kinds[o.Index] = Kind(o.RecordId, record);
            }
            else AddItem(o, items ??= ItemDatabase.Parse(files.Read(ItemFile)), tables, models, objects);
        }
        return textureFrames;
    }

    private static List<int> AnimatedTextureFrames(PropRecord record,
        IGameFiles files, GameExeTables tables)
    {
        // Only props flagged with a second model contribute animated texture frames.
        if (!record.Flags.HasFlag(PropFlags.AnimatedTexture)) return [];
        return AnimatedTextureFrames(tables.Models.Props[record.Model], files, tables);
    }

    internal static List<int> AnimatedTextureFrames(ModelNameEntry model,
        IGameFiles files, GameExeTables tables)
    {
        var frames = new List<int>();
        IReadOnlyList<ModelExtension> extensions = tables.Models.Extensions;
        // The extension chain ends at index 0, so entry 0 is never visited.
        for (int x = model.FirstExtension; x != 0; x = extensions[x].Next)
        {
            // Each texture-animation extension adds one frame count, in chain order.
            if (extensions[x].Kind != ModelExtensionKind.AnimatedTexture)
            {
                continue;
            }
            string name = TextureFolder + extensions[x].FileName;
            // A file that does not read as an animated texture set throws instead of being
            // skipped.
            frames.Add(AnimatedTextureHeader.FrameCount(files.Read(name)) is { } count
                ? count : throw new ContentFormatException(name + " is not an animated texture set"));
        }
        return frames;
    }

    private static ScenicObject? Prop(int slot, int recordId, PropRecord record,
        Vec3 position, Vec3 angles, int frame, GroundRule ground, byte visible,
        GameExeTables tables, ModelCache models, Dictionary<int, float> radii,
        IReadOnlyList<int>? textures = null)
    {
        string model = tables.Models.Props[record.Model].FileName;
        // An empty model name makes no scenic object; callers still record the prop's kind.
        if (model.Length == 0) return null; // locator/effect props keep path-command slots

        string name = ModelRoot + PropFolder + model;
        // Radii are cached per model index, not per record, so the first record that uses a model
        // decides the radius for every later prop with that model. This includes trees, saved
        // props and props made later through PropMaker.
        if (!radii.TryGetValue(record.Model, out float radius))
        {
            // The hit-radius flag makes the record's Scale the radius; otherwise it is 528.
            radius = record.Flags.HasFlag(PropFlags.CustomScale) ? record.Scale : DefaultRadius;
            radii[record.Model] = radius;
        }

        // A prop without the animates flag drops the collide bit; record flag
        // bit 0 adds the reaches-down bit and bit 1 the full-light bit.
        byte flags = DefaultObjectFlags | LitAtOnce;
        // Flags start at 0x82, and CollidesObjectBit is that same 0x02. A non-animating prop
        // therefore drops to 0x80. Flags2 bit 0 then adds 0x04, giving 0x84, or 0x86 for an
        // animating prop.
        flags = (byte)(record.Flags.HasFlag(PropFlags.Animated)
            ? flags : flags & ~CollidesObjectBit);
        flags = (byte)((record.Flags2 & 1) != 0 ? flags | ReachesDownObjectBit : flags);
        // Full light goes into its own byte, 2 when Flags2 bit 1 is set, never into flags.
        byte fullLight = (byte)((record.Flags2 & 2) != 0 ? FullLightObjectBit : 0);

        var posed = new StartingObject(ObjectRef.Prop(slot).Value, position, angles,
            flags, fullLight, (byte)record.ObjectType, record.Mass,
            (record.Flags3 & 1) != 0,
            models.Lift(name), radius, visible, ground, recordId, models.Height(name))
        {
            Frame = frame,
            Groups = models.Groups(name),
            Animations = models.PropAnimations(name),
            TextureFrames = textures ?? [],
        };
        return new ScenicObject(name, angles, frame, posed);
    }

    private static NewProp? MakeProp(int record, Vec3 at, Vec3 angles, RecordTable<PropRecord> props,
        GameExeTables tables, ModelCache models, Dictionary<int, float> radii)
    {
        // Record ids run from 1 to Count; 0 and negative ids make nothing. Made props use slot 0
        // and start visible.
        if (record <= 0 || record > props.Records.Count) return null;
        ScenicObject? made = Prop(0, record, props[record], at, angles, 0, new(), 1,
            tables, models, radii);
        if (made is null) return null;
        return new(made.ModelName, made.Placed, Kind(record, props[record]));
    }

    /// <summary>The render positions of one save segment's kind-3 objects (shown
    /// items and chests), posed like the seeding and the props above.</summary>
    private static void AddItem(SegmentObject o, RecordTable<ItemRecord> items,
        GameExeTables tables, ModelCache models, List<ScenicObject> objects)
    {
        string file = tables.Models.Items[(int)items[o.RecordId].Model].FileName;
        if (file.Length == 0) return;

        string name = ModelRoot + ItemFolder + file;
        // Items always use flags 0x83, mass 0, no animation set and the default 528 radius.
        var posed = new StartingObject(ObjectRef.Item(o.Index).Value, o.Position, o.Angles,
            DefaultObjectFlags | LitAtOnce | ItemNotCarriedBit, 0, (byte)ObjectKind.Item, 0, false,
            models.Lift(name), DefaultRadius, o.Visible, new(), o.RecordId, models.Height(name))
        {
            Frame = o.Frame,
            Groups = models.Groups(name),
        };
        objects.Add(new(name, o.Angles, o.Frame, posed));
    }

    /// <summary>
    /// Restores every persisted kind-1 critter - NPCs, consumers and wildlife
    /// alike: recorded transform, template copies, NPC records and basic stats,
    /// model label and ground header derived exactly as on save.
    /// </summary>
    private static (List<StartingCreature> Creatures, Dictionary<int, ScenicCreature> Drawn)
        Creatures(LevelSegment segment, RecordTable<MonsterRecord> monsters,
        RecordTable<MonsterSoundRecord> sounds, GameExeTables tables, ModelCache models,
        IReadOnlyList<IReadOnlyList<TreasureEntry>> treasure)
    {
        // ToDictionary throws on two NPC records for the same creature. Creatures are later looked
        // up by slot, so an NPC record's Creature must equal its creature's slot.
        var npcs = segment.Npcs.ToDictionary(n => n.Creature);
        // Drawn sizes are cached per monster model, so the first record seen for a model sets the
        // drawn size for every creature that shares it.
        var heights = new Dictionary<int, float>();   // drawn sizes, by monster model
        var types = new Dictionary<int, CreatureType>(); // creature templates, by record id
        var starting = new List<StartingCreature>();
        var drawn = new Dictionary<int, ScenicCreature>();

        foreach (SegmentCreature c in segment.Creatures)
        {
            MonsterRecord record = monsters[c.RecordId];
            string name = ModelName(record, tables);
            // Every creature with the same record id shares one CreatureType instance.
            if (!types.TryGetValue(c.RecordId, out CreatureType? type))
            {
                type = TypeOf(record);
                types[c.RecordId] = type;
            }
            float model = models.Height(name);
            float size = BodyHeights(record, model).Item2;
            if (!heights.TryGetValue((int)record.Model, out float drawnSize))
            {
                heights[(int)record.Model] = drawnSize = Radius(record);
            }
            // OnTheGrid holds while AI flag bit 1 (value 2) is clear. A Shadow of -1 marks a
            // creature whose shadow is gone.
            var body = new StartingBody(c.Position, (PhysicsState)c.PhysicsState,
                c.FallTime, c.Visible, size, drawnSize, OnTheGrid: (c.AiFlags & 2) == 0,
                ShadowGone: c.Shadow == -1);
            // npc stays null when no NPC record names this slot.
            npcs.TryGetValue(c.Slot, out SegmentNpc? npc);
            StartingFighter? fighter = FightData.Creature(c, record);
            BodyModel body2 = models.Body(name, c.Slot, record);
            // Restore is deferred until the slot is created and captures this creature's saved
            // data, record, type, NPC and fighter.
            starting.Add(new(c.Slot, c.RecordId, slot => Restore(slot, c, record, type, npc, fighter),
                Body: body, Turning: models.Turning.For(type, c.Turning)) {
                Animations = body2.Animations,
                Frame = c.Man.ObjectFrame,
                Attachments = body2.Attachments,
                FrameMotion = body2.FrameMotion,
                Sounds = Voice(record, sounds),
                EyeParts = models.EyeParts(name),
                TextureFrames = models.MonsterTextures(name, record.Model, tables),
                Template = TemplateFacts(record, models.Height(name), treasure),
                AttachedItems = c.AttachedItems,
            });
            // A repeated slot replaces the earlier drawn entry.
            drawn[c.Slot] = new(name, c.Man.ObjectFrame);
        }
        return (starting, drawn);
    }

    /// <summary>
    /// Only SoundRecord values from 1 to Count select a sound record; 0, negative or too-large
    /// values give no voices.
    /// </summary>
    private static IReadOnlyList<VoiceSounds> Voice(MonsterRecord record,
        RecordTable<MonsterSoundRecord> sounds) =>
        record.SoundRecord is > 0 and var voice &&
        voice <= sounds.Records.Count
            ? sounds[voice].Slots.Select(k => new VoiceSounds(k.Count, k.Sounds)).ToArray()
            : [];

    /// <summary>
    /// Models below 17 load from the pc folder and the rest from the monster folder: model 16 gives
    /// models/pc/..., model 17 gives models/monster/....
    /// </summary>
    private static string ModelName(MonsterRecord record, GameExeTables tables) =>
        ModelRoot + (record.Model < 17 ? PcFolder : MonsterFolder) +
        tables.Models.Monsters[record.Model].Model.FileName;

    /// <summary>setup.c:2929-3005: 1024/2048 for these two load-time specials,
    /// otherwise a positive ModelHeight, otherwise the 528 common fallback.</summary>
    private static float Radius(MonsterRecord record) => record.Model switch
    {
        LargeModelKind => LargeModelRadius,
        LargestModelKind => LargestModelRadius,
        _ => record.ModelHeight < 0 ? 0 : record.ModelHeight > 0 ? record.ModelHeight : DefaultRadius,
    };

    /// <summary>
    /// The handle a record number stands for, as an unseeded slot copy: the
    /// template (species, speed, HP dice...) a kind-1 entry with that number
    /// carries, together with the creature's model file as loaded by setup's
    /// template load. Null for numbers outside the records.
    /// </summary>
    private static (StartingCreature Creature, string ModelName)? Template(int kind,
        RecordTable<MonsterRecord> monsters, RecordTable<MonsterSoundRecord> sounds,
        GameExeTables tables, ModelCache models, IReadOnlyList<IReadOnlyList<TreasureEntry>> treasure)
    {
        // Monster record numbers start at 1; 0 and anything past Count give null.
        if (kind < 1 || kind > monsters.Records.Count) return null;
        MonsterRecord record = monsters[kind];
        string name = ModelName(record, tables);
        CreatureType type = TypeOf(record);
        float model = models.Height(name), size = BodyHeights(record, model).Item2;
        // A template body sits at the default position and starts visible. Its drawn size comes
        // straight from Radius, bypassing the per-model cache.
        var body = new StartingBody(default, 0, 0, 1, size, Radius(record),
            OnTheGrid: true, ShadowGone: false);
        // The body is cached per model number, so the first request for a model fixes the mon
        // value inside the cached BodyModel. Later creatures that share the model, whatever their
        // slot, get that same instance.
        BodyModel body2 = models.Body(name, 6, record);
        return (new StartingCreature(-1, kind, loaded => Loaded(loaded, record, type),
            Body: body, Turning: models.Turning.For(type, saved: null)) {
            Animations = body2.Animations,
            Attachments = body2.Attachments,
            FrameMotion = body2.FrameMotion,
            Sounds = Voice(record, sounds),
            EyeParts = models.EyeParts(name),
            TextureFrames = models.MonsterTextures(name, record.Model, tables),
            Template = TemplateFacts(record, model, treasure),
        }, name);
    }

    private static void Loaded(Creature c, MonsterRecord record, CreatureType type)
    {
        // Only template facts and the starting sequences are set; all later sequences are cleared
        // to -1.
        c.InUse = 1;
        c.HasTemplate = true;
        c.Type = type;
        c.TemplateMass = record.Weight;
        // setup.c:3457 starts object type 6 on canned sequence 0 - the world's
        // standing default - rather than the runner's blank slot selection.
        c.AnimSeq = 0;
        c.AnimSeqBack = -1;
        Array.Fill(c.LaterSequences, (short)-1);
    }

    // The field names are the spoke C structures, so parity tools can compare
    // every mapped value without building a second vocabulary.
    private static CreatureTemplate TemplateFacts(MonsterRecord r, float modelHeight,
        IReadOnlyList<IReadOnlyList<TreasureEntry>>? treasure) => new(r.Model, r.CreatureClass,
        r.NpcId, r.Speed, r.Abilities, r.Resistances,
        new(r.HitPoints.Count, r.HitPoints.Sides, r.HitPoints.Bonus), r.Hit, r.Parry, r.Armor,
        r.Experience, r.AttackDelay, (byte)r.MovementFlags, (byte)r.SpecialFlags, r.Mana,
        [.. r.Equipment.Select(e => new TemplateRoll(e.Kind, e.ChancePercent, e.ItemId))],
        TreasureCopy(treasure, r.DropTreasure), TreasureCopy(treasure, r.CarriedTreasure),
        modelHeight, modelHeight * HalfHeight)
    {
        // The overlay is read only when there are at least three overlays; otherwise it is 0.
        Look = new((byte)r.BodyFlags, (byte)r.MovementFlags, r.Clan,
            HairOverlay: r.Overlays.Count > 2 ? r.Overlays[2] : (short)0),
    };

    /// <summary>
    /// Only records 1 to Count - 1 copy treasure; 0, out-of-range values and null lists give null.
    /// Entries and their Values are copied so that a creature's changes never reach the shared
    /// table.
    /// </summary>
    private static List<TreasureEntry>? TreasureCopy(
        IReadOnlyList<IReadOnlyList<TreasureEntry>>? treasure, int record) =>
        treasure is not { Count: var count } || record <= 0 || record >= count ||
        treasure[record] is not { } entries
            ? null
            : [.. entries.Select(e =>
            {
                var copy = new TreasureEntry
                {
                    Kind = e.Kind,
                    Chance = e.Chance,
                    ChanceFirst = e.ChanceFirst,
                    ChanceSecond = e.ChanceSecond,
                };
                e.Values.CopyTo(copy.Values, 0);
                return copy;
            })];

    private static (float Standing, float Body) BodyHeights(MonsterRecord record,
        float modelHeight) =>
        CreatureEntry.Heights(record.Model, modelHeight, modelHeight * HalfHeight);

    /// <summary>The creature template a monster record loads as: the stat copy
    /// (SetupTemplateCreature) and the move-type byte field by field.</summary>
    private static CreatureType TypeOf(MonsterRecord r) => new((byte)r.MovementFlags,
        (byte)r.SpecialFlags, r.CreatureClass, r.Reach, r.Weight)
    {
        Shadow = r.Shadow,
        Appearing = new(r.GroupSize.Count, r.GroupSize.Sides, r.GroupSize.Bonus),
        Level = MonsterFightFields.Level(r),
        Size = MonsterFightFields.Size(r),
        Blood = MonsterFightFields.Blood(r),
        Treasure = MonsterFightFields.Treasure(r),
        Skill = MonsterFightFields.Skill(r),
        BowDelay = MonsterFightFields.BowDelay(r),
        FlyChance = r.FlyPercent,
        TypeId = r.Model,
        GaitFlags = (byte)r.BodyFlags, Item1 = r.SpecialPowerA, Item2 = r.SpecialPowerB,
        RangeOverride = r.SpecialRange, CanMelee = r.MeleePercent, CastChance = r.SpellPercent,
        Item1SpellChance = r.SpecialAPercent, Item2SpellChance = r.SpecialBPercent,
        StealChance = r.StealPercent,
        Name = r.Name,
        Companions = new(r.CompanionPercent, r.CompanionA, r.CompanionB),
    };

    /// <summary>Setup's monster restore, field by field (SMyCharacterDataRecord /
    /// SMonsterObjectDataRecord layout).</summary>
    private static void Restore(Creature c, SegmentCreature saved, MonsterRecord record,
        CreatureType type, SegmentNpc? npc, StartingFighter? fighter)
    {
        SavedManRecord man = saved.Man;
        // Kind is the saved record id, while Species comes from the record's NpcId.
        c.InUse = 1; c.HasTemplate = true; c.Type = type; c.Kind = (short)saved.RecordId;
        c.Species = (short)record.NpcId; c.TemplateMass = record.Weight;
        c.Height = saved.Height;
        c.Position = saved.Position;
        c.Angles = saved.Angles;
        c.AiFlags = saved.AiFlags;
        c.WalkGoal = saved.WalkGoal;
        c.LastStep = saved.LastStep;
        c.WalkDistance = saved.WalkDistance;
        c.LockedTarget = saved.LockedTarget;
        c.TargetFlag = saved.TargetFlag;
        c.Target = saved.Target;
        c.CurrentSpell = saved.CurrentSpell;
        c.CurrentItem = saved.CurrentItem;
        c.Riding = saved.Riding;
        c.Mount = saved.Mount;
        // The saved move flags split into two bytes: 0x0312 gives Flags 0x12 and Flags2 0x03. Bits
        // above the low sixteen are dropped.
        c.Flags = (MoveFlags)(byte)saved.MoveFlags;
        c.Flags2 = (MoveFlags2)(byte)(saved.MoveFlags >> 8);
        c.ImpulseDirection = saved.ImpulseDirection;
        c.ImpulseSpeed = saved.ImpulseSpeed;
        // setup.c:2720: a shadowed creature's lift is the model's origin-y -
        // not half its height
        c.ShadowOffset = saved.Offset.Y;
        c.HitPoints = man.HitPoints;
        c.MaxHitPoints = man.MaxHitPoints;
        c.DeathState = man.DeathState;
        // animation fields via SMyCharacterDataRecord (77 slots, setup.c:786-875)
        ManFields(c, man);
        fighter?.Restore(c);
        NpcFacts(c, npc);
    }

    /// <summary>SMyCharacterDataRecord (77 slots, setup.c:786-875) onto a
    /// creature the way setup does: LoadMonstersFromMonstersList, the
    /// shadow-transform restore and the combat fallback, slot for slot.</summary>
    /// <remarks>Field order and widths follow SMyCharacterDataRecord.</remarks>
    public static void ManFields(Creature c, SavedManRecord man)
    {
        // man.Afflictions must not be longer than c.Afflictions.
        for (int i = 0; i < man.Afflictions.Count; i++) c.Afflictions[i] = man.Afflictions[i];
        c.Action = man.Action;
        c.ActionArg = man.ActionArg;
        c.Gait = man.Gait;
        c.PhaseClock = man.PhaseClock;
        c.AnimSeq = man.AnimSeq;
        c.AnimSeqBack = man.AnimSeqBack;
        c.RiseLimit = man.RiseLimit;
        c.SinkClock = man.SinkClock;
        c.FallStart = man.FallStart;
        // moveCostForEndState routes and band writes paid out of this reserve
        // (TD6MOV.CPP:2958-2968, fzd-14)
        c.MoveBudget = man.MoveBudget;
        c.EnchantCount = man.EnchantCount;
        // Only the shorter length is copied; any remaining enchant slots keep their values.
        for (int i = 0; i < c.EnchantTime.Length && i < man.EnchantTime.Count; i++)
            c.EnchantTime[i] = man.EnchantTime[i];
        // chunkrender's traveller fade state
        c.FadeMode = man.FadeMode;
        c.FadeLevel = man.FadeLevel;
        c.FadeDirection = man.FadeDirection;
        c.FadeTarget = man.FadeTarget;
        c.FadePeriod = man.FadePeriod;
        c.FadeClock = man.FadeClock;
        (c.Breath, c.BreathMax, c.Air, c.AirMax, c.AirClock) = (man.Breath,
            man.BreathMax, man.Air, man.AirMax, man.AirClock);
    }

    /// <summary>Setup's NPCTABLE.DAT restore (setup.c:3053-3058): the senses
    /// strings, greeting counters and timers a save persists per NPC.</summary>
    private static void NpcFacts(Creature c, SegmentNpc? npc)
    {
        // Without an NPC record, the NPC fields are left untouched.
        if (npc is not null)
        {
            c.Npc = new(npc.TalkingTo, npc.BusyTime);
            c.NpcGreetRange = npc.GreetRange;
            // The creature's busy array sets the bound, so the saved busy, greeted and wait arrays
            // must be at least that long.
            for (int n = 0; n < c.NpcBusyFor.Length; n++)
                (c.NpcBusyFor[n], c.NpcGreeted[n], c.NpcWait[n]) =
                    (npc.BusyFor[n], npc.Greeted[n], npc.Wait[n]);
        }
    }

    /// <summary>A level's navigation: the spoke's .NAV points (slot 0 the unused
    /// default), each interior's .nvs/.l2n data and the spoke's link file.</summary>
    private static StartingNav Navigation(string spoke, int spokeNumber, IGameFiles files,
        ExeImage exe, IReadOnlyList<BspArea> areas, InteriorMap interiors)
    {
        // Without a .NAV file the outdoor array stays empty, with no default slot.
        var points = Array.Empty<StartingNavPoint>();
        if (files.Exists(spoke + ".NAV"))
        {
            IReadOnlyList<ObjectRecord> commands = ObjectListReader.Parse(files.Read(spoke + ".NAV")).Records;
            points = new StartingNavPoint[commands.Count + 1]; // slot 0 is the unused default
            points[0] = new(default, 0, new ushort[6], 0);
            for (int i = 0; i < commands.Count; i++)
            {
                ObjectRecord command = commands[i];
                // Records that are not navigation points still fill their slot with the default,
                // so slot i + 1 always matches file record i. Only the bits in HeadWaterMask
                // survive: a flags byte of 0xFF becomes 0xF9.
                points[i + 1] = command.Kind == ObjectKind.NavPoint
                    ? new(command.Position, RecordFacts.NavRadius(command),
                        command.NavLinks, (NavFlags)(RecordFacts.NavFlagsByte(command) & HeadWaterMask)) : points[0];
            }
        }

        var interiorData = new Dictionary<int, StartingInteriorNav>();
        // indexed by spoke space so ToOpen.NavPointA can resolve the interior
        // half of a mixed ride/open doorway (chunkrender.c:9604-9609)
        var interiorIds = new Dictionary<int, Dictionary<int, int>>();
        // Areas are indexed in step with the interior list, so it must hold at least as many
        // entries.
        for (int i = 0; i < areas.Count; i++)
        {
            string name = interiors.Interiors[i].Name;
            // Both .nvs and .l2n are needed; without either the interior has no data and no ids,
            // so its links are dropped.
            if (!files.Exists(name + ".nvs") || !files.Exists(name + ".l2n")) continue;

            NavGraph graph = NavReaders.ParseGraph(files.Read(name + ".nvs"));
            var interiorPoints = new StartingNavPoint[graph.Points.Count + 1]; // slot 0 is the unused default
            // An interior's slot 0 reuses the outdoor default when there is one.
            interiorPoints[0] = points.Length != 0 ? points[0]
                : new(default, 0, new ushort[6], 0);
            var ids = new Dictionary<int, int>();
            for (int p = 0; p < graph.Points.Count; p++)
            {
                NavPoint point = graph.Points[p];
                // Links shift by one to match the slots, so link 0 becomes slot 1.
                interiorPoints[p + 1] = new(areas[i].ToWorld(point.Position), point.Unknown,
                    [.. point.Links.Select(l => (ushort)(l + 1))],
                    (NavFlags)(byte)point.Flags);
                // A repeated point id keeps its last slot.
                ids[point.Id] = p + 1;
            }
            // The leaf table is shifted by one like the point slots, so a leaf value of -1 becomes
            // 0, the default slot, and point p becomes p + 1.
            short[] pointOfLeaf = [.. NavReaders.ParseLeafTable(files.Read(name + ".l2n")).PointOfLeaf.Select(p => (short)(p + 1))];
            interiorData[i] = new(interiorPoints, pointOfLeaf)
            {
                Ids = ids,
            };
            interiorIds[i] = ids;
        }

        return new(points, interiorData, Links(spokeNumber, files, exe, interiorIds));
    }

    /// <summary>The spoke's D6Link file + the level number's InitNextLink table
    /// (setup.c:1954-1955). A record with one negative BSP field becomes an
    /// open link, one with two resolved fields a room-to-room link.</summary>
    private static NavLinks Links(int spokeNumber, IGameFiles files, ExeImage exe,
        Dictionary<int, Dictionary<int, int>> ids)
    {
        // Spoke 3 reads D6Link03.dat.
        string name = "D6Link" + spokeNumber.ToString("00") + ".dat";
        var toOpen = new List<OpenLink>();
        var between = new List<RoomLink>();
        if (files.Exists(name))
        {
            // record order is the search order superLink.c:7342 keeps
            foreach (NavLink link in NavLinkTable.Parse(files.Read(name)).Records)
            {
                // A record with both sides at -1 is skipped.
                if (link.BspA != -1 || link.BspB != -1)
                {
                    // Here BspA is -1, so the B side is the interior point, resolved to its slot,
                    // and NavPointA is kept as the raw outdoor point. A link whose interior point
                    // has no slot is dropped.
                    if (link.BspA == -1)
                    {
                        if (ids.TryGetValue(link.BspB, out var b) &&
                            b.TryGetValue(link.NavPointB, out int point))
                            toOpen.Add(new((short)point, link.NavPointA, link.BspB));
                    }
                    else if (link.BspB == -1)
                    {
                        if (ids.TryGetValue(link.BspA, out var a) &&
                            a.TryGetValue(link.NavPointA, out int point))
                            toOpen.Add(new((short)point, link.NavPointB, link.BspA));
                    }
                    else if (ids.TryGetValue(link.BspA, out var a) &&
                        ids.TryGetValue(link.BspB, out var b) &&
                        a.TryGetValue(link.NavPointA, out int first) &&
                        b.TryGetValue(link.NavPointB, out int second))
                        between.Add(new((short)first, (short)second, link.BspA, link.BspB));
                }
            }
        }
        return new()
        {
            Next = BspLinkTableReader.Read(exe, spokeNumber),
            ToOpen = toOpen,
            BetweenRooms = between,
        };
    }

    /// <summary>
    /// A fresh level's spawn set, replacing its save segment outright (the
    /// game-shell's new-game orchestration): the spoke's .TOL list (spokes 0, 3
    /// and the swamp), the interiors' object lists and the tree count feed the
    /// level object load, and the seeded segment is built from it.
    /// </summary>
    public static (LevelObjects Lists, LevelSegment Seeded) Fresh(int spoke, IGameFiles files,
        InteriorMap interiors, MineGroupTable mines)
    {
        string name = "SPOKE" + spoke.ToString("00");
        // Only spokes 0, 3 and the swamp read a .TOL list.
        bool withStore = spoke is 0 or 3 or SwampSpoke;
        ObjectList? store = withStore && files.Exists(name + ".TOL")
            ? ObjectListReader.Parse(files.Read(name + ".TOL")) : null;
        // the spoke's interiors, each with its object list when present
        var interiorStores = new List<(int Interior, ObjectList? Store, Vec3 Origin)>();
        // Spokes without the .TOL check start at interior 1, skipping interior 0.
        for (int i = withStore ? 0 : 1; i < interiors.Interiors.Count; i++)
        {
            PlacedInterior placed = interiors.Interiors[i];
            string file = LevelObjectLoad.ListFile(placed.Name);
            interiorStores.Add((i, files.Exists(file) ? ObjectListReader.Parse(files.Read(file)) : null,
                placed.Origin));
        }
        // Trees are counted the same way Trees selects them.
        int trees = files.Exists(name + ".FOL") ? ObjectListReader.Parse(files.Read(name + ".FOL"))
            .Records.Count(r => r.Kind == ObjectKind.Foliage) : 0;
        var lists = LevelObjectLoad.Load(store, interiorStores, trees, spoke, mines);
        var segment = FreshSegment.Of(spoke, lists, trees, TrapRecords(spoke, files));
        return (lists, segment);
    }

    private static List<SavedTrap> TrapRecords(int spoke, IGameFiles files)
    {
        // Spoke 5 reads D6TRAP05.DAT, and each trap's number is its position in that file.
        string name = $"D6TRAP{spoke:00}.DAT";
        return files.Exists(name)
            ? TrapReader.Read(files.Read(name)).Select((t, i) => new SavedTrap(
                    i, t.Kinds, t.Kind, t.State, t.Inspected, t.SetOffs, [.. t.Ratings])).ToList()
            : [];
    }

    /// <summary>The new-game counterpart of <see cref="Saved"/>: the seeded
    /// entries posed exactly as Saved poses restored ones, creature entries
    /// as bare records, items by record.</summary>
    private static List<StartingEntry> FreshEntries(LevelObjects lists, IGameFiles files,
        RecordTable<PropRecord> props, RecordTable<MonsterRecord> monsters, GameExeTables tables,
        ModelCache models, Dictionary<int, float> radii, List<ScenicObject> objects,
        Dictionary<int, StartingProp> propKinds, Dictionary<int, ScenicCreature> drawn)
    {
        RecordTable<ItemRecord>? items = null;
        var starting = new List<StartingEntry>();
        foreach (LevelObjectEntry entry in lists.Entries)
        {
            switch (entry.Kind)
            {
                // Prop kinds are keyed by the entry's slot, replacing any earlier kind for that
                // slot.
                case ObjectKind.Prop:
                    starting.Add(new(FreshProp(entry, files, props[entry.TypeId], tables, models, radii, objects), null));
                    propKinds[entry.Slot] = Kind(entry.TypeId, props[entry.TypeId]);
                    break;
                case ObjectKind.Item:
                    starting.Add(new(FreshItem(entry, (items ??= ItemDatabase.Parse(files.Read(ItemFile)))[entry.TypeId],
                        files, tables, models, objects), null));
                    break;
                // Every kind other than props and items is seeded as a bare creature and drawn
                // from frame 0.
                default: // CreatureSpawnTrigger monster drops, kind 1
                    starting.Add(new([], new(entry.Slot, entry.TypeId, entry.Position, entry.Rotation, entry.Parameter)));
                    drawn[entry.Slot] = new(ModelName(monsters[entry.TypeId], tables), 0);
                    break;
            }
        }
        // setup.c:2352-2405: a record-7 entry (further mines) appends its groups
        // to the entry they follow.
        foreach (IGrouping<int, MineGroup> after in lists.MineGroups.GroupBy(g => g.AfterEntry))
        {
            // AfterEntry counts entries from one, so AfterEntry 1 updates starting[0]. This only
            // lines up because starting gets exactly one element per entry, in entry order.
            int e = after.Key - 1;
            items ??= ItemDatabase.Parse(files.Read(ItemFile));
            starting[e] = starting[e] with
            {
                Mines = [.. after.Select(m => MineGroupOf(m, lists, items, files, tables))],
            };
        }
        return starting;
    }

    private static StartingMineGroup MineGroupOf(MineGroup m, LevelObjects lists,
        RecordTable<ItemRecord> items, IGameFiles files, GameExeTables tables)
    {
        // A group's props sit at the positions of their live prop entries.
        var places = lists.Entries.Where(e => e.Kind == ObjectKind.Prop)
            .ToDictionary(e => e.Slot, e => e.Position);
        IReadOnlyList<int> required = m.PropSlots;
        return new(required, [.. m.PropSlots.Select(slot => places[slot])],
            [.. m.Items.Select(i => (i.List, i.TypeId,
                ItemTextureFrames(items[i.TypeId], files, tables)))]);
    }

    private static IReadOnlyList<int> ItemTextureFrames(ItemRecord record,
        IGameFiles files, GameExeTables tables)
    {
        ModelNameEntry model = tables.Models.Items[(int)record.Model];
        // An item with no model entry or an empty name gets no frames. Unlike props, items walk
        // their extension chain without a flag check.
        return model?.FileName is not { Length: > 0 }
            ? []
            : AnimatedTextureFrames(model, files, tables);
    }

    private static List<int> FreshProp(LevelObjectEntry e, IGameFiles files,
        PropRecord record, GameExeTables tables, ModelCache models,
        Dictionary<int, float> radii, List<ScenicObject> objects)
    {
        // GU_CreateBasicLightObject flags: a floating prop (record mass 0)
        // stays off the ground.
        var ground = new GroundRule(record.Mass <= 0,
            record.Flags.HasFlag(PropFlags.SnapsToBsp),
            record.Flags.HasFlag(PropFlags.FollowsTerrain));
        var frames = AnimatedTextureFrames(record, files, tables);
        ScenicObject? made = Prop(e.Slot, e.TypeId, record, e.Position, e.Rotation,
            0, ground, (byte)(e.StartsOff ? 0 : 1), tables, models, radii, frames);
        // No model means no object and no frames; the caller still records the kind.
        if (made is null) return [];

        objects.Add(made);
        return frames;
    }

    private static List<int> FreshItem(LevelObjectEntry e, ItemRecord record,
        IGameFiles files, GameExeTables tables, ModelCache models,
        List<ScenicObject> objects)
    {
        ModelNameEntry item = tables.Models.Items[(int)record.Model];
        if (item.FileName.Length == 0) return [];

        string name = ModelRoot + ItemFolder + item.FileName;
        var frames = AnimatedTextureFrames(item, files, tables);
        // item type 196 is exempt from the outdoor lift (chunkrender.c:7224);
        // every other item gets the same 128 render-position lift
        // (chunkrender.c:7230-7236, GU_FindItemHeight's first probe).
        bool exempt = e.TypeId == ExemptItem;
        byte flags = (byte)(DefaultObjectFlags | LitAtOnce
            | (exempt ? ItemNotCarriedBit : 0));
        GroundRule ground = exempt ? new() : new(true, false, false)
        {
            OutdoorLift = ItemOutdoorLift,
        };
        var posed = new StartingObject(ObjectRef.Item(e.Slot).Value, e.Position, e.Rotation,
            flags, 0, (byte)ObjectKind.Item, 0, false,
            models.Lift(name), DefaultRadius, 1, ground, e.TypeId, models.Height(name))
        {
            Groups = models.Groups(name),
            TextureFrames = frames,
        };
        objects.Add(new(name, e.Rotation, 0, posed));
        return frames;
    }

    private sealed class ModelCache
    {
        /// <summary>
        /// Missing files are cached as null, so a missing model's file is checked only once.
        /// </summary>
        private IGameFiles _files; private readonly Dictionary<string, Model?> _models;
        private readonly Dictionary<int, BodyModel> _bodies;
        public ModelCache(IGameFiles files, TurningModels turning) =>
            (_files, _models, _bodies, Turning, _propAnimations, _monsterTextures) =
            (files,
                new(StringComparer.OrdinalIgnoreCase), new(),
                turning, new(StringComparer.OrdinalIgnoreCase), new());

        public TurningModels Turning { get; }

        /// <summary>
        /// Names compare case-insensitively, so differently cased paths share one parsed model.
        /// </summary>
        private Model? Of(string name) =>
            _models.TryGetValue(name, out var model) ? model
                : _models[name] = _files.Exists(name) ? ModelReader.Parse(_files.Read(name)) : null;

        private readonly Dictionary<string, ModelAnimations> _propAnimations;

        /// <summary>Setup's prop engine: the model's sequences, read once per model.</summary>
        public ModelAnimations PropAnimations(string name)
        {
            if (!_propAnimations.TryGetValue(name, out ModelAnimations? animations))
            {
                // Prop sequences are read once per model name, with no data sets and unfiltered.
                animations = new(FightData.Sequences(Of(name)));
                animations.Read([], filtered: false);
                _propAnimations.Add(name, animations);
            }
            return animations;
        }

        /// <summary>
        /// A missing model or one without parts gives 0 groups.
        /// </summary>
        public int Groups(string name) => Of(name)?.Parts.LastOrDefault()?.GroupCount ?? 0;

        /// <summary>setup.c's GU_BoundsOfCircle(0, model_data.lowest.y,
        /// highest.y) - the basic root's standing height.</summary>
        public float Height(string name) => Of(name)?.Height(0) ?? 0;

        public BodyModel Body(string name, int mon, MonsterRecord template) =>
            _bodies.TryGetValue(template.Model, out var body) ? body
                : _bodies[template.Model] = BodyModel.Load(Of(name), mon, template.Model,
                    BodyModel.Template(template));

        private readonly Dictionary<int, IReadOnlyList<int>> _monsterTextures;

        public IReadOnlyList<int> MonsterTextures(string name, int kind,
            GameExeTables tables)
        {
            // Frame lists are cached per monster kind, so only the first name passed for a kind is
            // checked.
            if (_monsterTextures.TryGetValue(kind, out var cached)) return cached;
            List<int>? frames = null;
            IReadOnlyList<ModelExtension> extensions = tables.Models.Extensions;
            for (int x = tables.Models.Monsters[kind].Model.FirstExtension; x != 0; x = extensions[x].Next)
            {
                if (extensions[x].Kind != ModelExtensionKind.AnimatedTexture) continue;
                frames ??= [];
                ModelPart? part = Of(name)?.Parts.FirstOrDefault();
                // An extension counts only if its Value indexes a texture of the model's first
                // part. The unsigned cast sends a negative Value such as -1 past Count, so it is
                // skipped.
                if (part is not null && (uint)extensions[x].Value < part.Textures.Count)
                {
                    string file = TextureFolder + extensions[x].FileName;
                    frames.Add(AnimatedTextureHeader.FrameCount(_files.Read(file))
                        ?? throw new ContentFormatException("Invalid animated texture: " + file));
                }
            }
            return _monsterTextures[kind] = frames!;
        }

        /// <summary>setup.c's size / 2 - the start of a creature's vertical traffic.</summary>
        public float Lift(string name) => Height(name) * 0.5f;

        /// <summary>How many of the human model's own eye parts a level loads,
        /// from setup's model-label checks (setup.c:1699/1707).</summary>
        public byte EyeParts(string name) => ModelEyes.Parts(Of(name));
    }
}
