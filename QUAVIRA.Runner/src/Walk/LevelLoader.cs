/*
 * Assembles the whole starting state for the walk loop from a parsed save and a game file set: the
 * executable's tables, the terrain or dungeon placements, a BSP collision area and entity set per
 * interior, the party members with their models, and a large StartingGame record of tables and
 * lazily run delegates. Load is the core path. LoadSave parses raw bytes first and can override
 * the random seed. Placed, Steered and WithDifficulty return adjusted copies of an existing start
 * through record with-expressions. Missing optional files mostly give empty lists, nulls or
 * defaults, but a level with neither terrain nor dungeon placements throws.
 */
using System.Numerics;
using QUAVIRA.Content;
using QUAVIRA.Content.Bsp;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Models;
using QUAVIRA.Content.Objects;
using QUAVIRA.Content.Records;
using QUAVIRA.Content.Saves;
using QUAVIRA.Content.Scripts;
using QUAVIRA.Content.Screens;
using QUAVIRA.Content.Sound;
using QUAVIRA.Content.Terrain;
using QUAVIRA.Content.Text;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Scripts;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;
using LevelObjects = QUAVIRA.Content.Objects.LevelObjects;

namespace QUAVIRA.Runner.Walk;

/// <summary>Builds the walk-loop world, members and inputs from a parsed save and the real game files.</summary>
public static class LevelLoader
{
    /// <summary>
    /// The executable is read once in Load, and the same bytes feed both ExeImage and
    /// GameExeTables.
    /// </summary>
    private const string ExeName = "deep6.exe";
    private const string ItemFile = "D6ITEM.DAT";
    private const string MonsterFile = "D6MONS.DAT";
    private const string NpcFile = "D6NPC.DAT";
    private const string PathsFile = "SSPATH.DAT";
    private const string HelmFile = "D6HELM.DAT";
    /// <summary>
    /// Model paths are built as root plus folder plus the table's file name: ItemFolder for item
    /// models, and MonsterFolder for kinds from 17 up in ModelName.
    /// </summary>
    private const string ModelRoot = "models/";
    private const string PcFolder = "pc/";
    private const string MonsterFolder = "monster/";
    private const string ItemFolder = "item/";
    /// <summary>
    /// Multiplies a model's frame-0 height to give a member's half height; a model 200 units tall
    /// gives 100.
    /// </summary>
    private const float HalfHeight = .5f;
    /// <summary>
    /// Every member and every on-demand member model gets this same radius, whatever its model.
    /// </summary>
    private const float DefaultRadius = 528f;
    // Where the saved character record keeps its portrait and likeness fields.
    private const int ModelPictureOffset = 304;
    /// <summary>
    /// Two single bytes are read here, the likeness at 308 and its mark at 309, and only when the
    /// record is at least 310 bytes long.
    /// </summary>
    private const int LikenessOffset = 308;
    /// <summary>
    /// Bit 0x2 of the byte here forces portrait 55 in PortraitOf; the whole byte is also kept as
    /// HeadItemFlags.
    /// </summary>
    private const int HeadItemOffset = 8148;
    /// <summary>
    /// Read as a dword whose low 16 bits go to MemberForms.InRobes along with the model picture's
    /// low 16 bits.
    /// </summary>
    private const int DressItemOffset = 5996;      // the worn robe/dress item
    // The member-stats fields read off the saved character record.
    private const int AlignmentOffset = 242;
    private const int CapacityOffset = 250;
    private const int AgeOffset = 268;
    private const int ExperienceOffset = 272;
    private const int LevelOffset = 280;
    /// <summary>
    /// A single byte; a record too short to reach it gives 0.
    /// </summary>
    private const int FightJumpStateOffset = 10073;
    /// <summary>
    /// RoleLevels takes one byte per entry from here until either the stats array or the record
    /// runs out.
    /// </summary>
    private const int RoleLevelsOffset = 10140;

    /// <summary>Everything the walk loop needs, from a parsed save and the game files.</summary>
    public static WalkStart LoadSave(ReadOnlyMemory<byte> save, IGameFiles files, uint? seed = null)
    {
        // Load builds the start from the parsed form, and the raw bytes are then attached as
        // SaveBytes.
        var start = Load(SaveGameReader.Parse(save), files) with { SaveBytes = save };
        // A given seed replaces the level's own random seed.
        return seed is { } s ? start with { Game = start.Game with { RandomSeed = s } } : start;
    }

    /// <summary>A start with its game set to the given difficulty.</summary>
    public static WalkStart WithDifficulty(WalkStart start, int difficulty)
        => start with { Game = start.Game with { Difficulty = difficulty } };

    /// <summary>
    /// Builds the start in a fixed order: executable tables, terrain and interiors, BSP areas and
    /// entities, collision geometry, fresh objects, level contents, item kinds, members, the
    /// StartingGame record, item models and saved lists, and last the WalkStart itself. Its Reload
    /// delegate reruns this method on another save with the same files.
    /// </summary>
    public static WalkStart Load(SaveGame save, IGameFiles files)
    {
        var exeBytes = files.Read(ExeName);
        var exe = ExeImage.Open(exeBytes);
        var tables = GameExeTables.Read(exeBytes);
        // For a dungeon level this gives a 0 by 0 placeholder terrain, so the terrain collision
        // builders below still get a map.
        var (terrain, interiors) = Terrain(save.Spoke, files, tables);
        // Interiors named BSPNULL.$$$ get a null level. Every other name is read as its name plus
        // .bsp without an existence check.
        var bsps = interiors.Interiors
            .Select(p => p.Name == "BSPNULL.$$$" ? null : BspLevel.Parse(files.Read(p.Name + ".bsp"))).ToArray();
        // Areas line up by index with the interiors and bsps, and a null bsp gives an area with an
        // empty hull.
        var areas = interiors.Interiors.Select((p, i) => Area(p, bsps[i], tables.ClipHulls)).ToArray();
        // Entities are keyed by area index. An area with no BSP gets an empty key list, so it
        // still has an entry in the dictionary.
        var entities = Enumerable.Range(0, areas.Length).ToDictionary(i => i,
            i => BspEntitySetup.Build(bsps[i] is { } b ? BspEntityKeysReader.Read(b) : [], areas[i].Mover.Models, areas[i].Offset));
        var geometry = new WalkLevelData(
            TerrainCollisionBuilder.Tiles(terrain),
            TerrainCollisionBuilder.Water(terrain, WaterTableReader.Read(exe), TrigTables.Game),
            interiors,
            areas);
        // This must run before LevelContents.Load and before any later read of save. On a fresh
        // level it swaps save for a copy that holds the generated segment. Its null or non-null
        // result later picks the flag passed to LevelEvents.Load and decides whether MessageIds is
        // read.
        var freshObjects = Fresh(ref save, files, interiors, tables.MineGroups);
        var contents = LevelContents.Load(save, files, exe, tables, areas, interiors, freshObjects);
        // Without the item file the item kinds are an empty list, and both InRobes and the
        // StartingGame get that list.
        var itemKinds = files.Exists(ItemFile)
            ? ItemRulesReader.Read(files.Read(ItemFile)) : (IReadOnlyList<ItemKind>)[];
        // Fills modelFiles, a six-entry array indexed by member slot, with each member's chosen
        // model path.
        var members = Members(save, files, tables, itemKinds, out var modelFiles);
        // Most values come straight from the save. Several entries are delegates that read or
        // parse files when the walk loop calls them: Summoned, MemberModelOf, SoundLengthMs and
        // the speech callbacks. The IGameFiles instance therefore stays in use after Load returns.
        var game = new StartingGame(save.Spoke, save.PartySlots, save.BannerLeaders, save.Steered, save.CameraMan, save.CameraRotation, save.OwnCamera,
            save.WorldClockSeconds, members)
        {
            Creatures = contents.Creatures, CreatureCount = contents.CreatureCount, Nav = contents.Nav,
            RandomSeed = contents.RandomSeed,
            Ready = (save.ReadyModes, save.ReadyData), ReadyTargets = save.ReadyTargets,
            Torches = save.Torches, SpellLights = save.SpellLights, SpiritEye = save.SpiritEye,
            Held = (save.CombatIds, save.LatchedProps, save.InspectLevels, save.InspectTraps),
            NpcMindBits = save.NpcMindBits,
            NpcStatus = save.NpcStatus ?? [],
            NpcStopTime = save.NpcStopTime ?? 0,
            Portals = save.Portals,
            Props = contents.Props,
            PropMaker = contents.PropMaker,
            CrateEffects = CrateEffectTableReader.Read(exe),
            Foliage = contents.FoliageDraw,
            PropTextureFrames = contents.PropTextureFrames,
            FirstTerrainSlot = save.Segment?.FirstObject ?? 0,
            ItemKinds = itemKinds,
            ItemIcons = ItemExeTables.IconSizes(exe),
            EntityNames = BspEntityNameTable.Read(exe),
            SpellPlaces = ItemExeTables.SpellPlaces(tables.Spells),
            Characters = CharacterExeTables.Read(exe),
            Spells = [.. tables.Spells.Select(s => new SpellFacts(s.Id, s.Level, s.Flags)
            {
                School = (sbyte)s.School, CastTimeMs = s.CastTimeMs, ManaCost = s.ManaCost, Targeting = (byte)s.Targeting,
                NeedsTarget = s.NeedsTarget, CastAnimation = s.CastAnimation
            })],
            Texts = Texts(files, save),
            Events = save.Segment is { } recalled
                ? LevelEvents.Load(save, recalled, files, [.. areas.Select(a => a.Offset)],
                    entities, freshObjects is null) with { Hulls = tables.ClipHulls }
                : null,
            Traps = LevelTreasure.Traps(save.Spoke, save.Segment?.Events, files),
            TreasureRecords = LevelTreasure.Records(files),
            TreasureLists = LevelTreasure.Lists(files),
            EffectSetFrames = EffectModels.SetFrames(EffectCacheTables.FileNames(exe), files),
            EffectSetPictures = EffectModels.SetPictures(EffectCacheTables.FileNames(exe), files),
            TwistedMasterSize = EffectModels.MasterSize(files),
            BurstTypes = files.Exists("emitters.dat") ? EmitterFile.Read(files.Read("emitters.dat")) : [],
            EffectModelFrames = EffectModels.Frames(files),
            Summoned = kind => contents.Summoned(kind)?.Creature,
            MemberModelOf = MemberModels(files, tables),
            NpcScripts = Scripts(files, "NPCDATA.PAK", 481, 160, DialoguePak.Npc),
            GuildScripts = Scripts(files, "GMDATA.PAK", 97, 32, DialoguePak.Guildmaster),
            Lexicon = ReadLexicon(files),
            NpcRecords = NpcRecords(files),
            NpcStates = NpcStates(save),
            MessageIds = freshObjects is null ? MessageIds(save) : null,
            Pools = HazardTablesReader.ReadPools(exe),
            Fires = HazardTablesReader.ReadFires(exe),
            EncounterTables = EncounterTablesReader.Read(exe),
            FightSounds = SoundExeTables.Fight(exe),
            SoundLengthMs = new SoundAssets(files).LengthMs,
            Speech = new SpeechFileFacts(
                files.Exists(PathsFile) ? SpeechFiles.Folders(files.Read(PathsFile)) : QUAVIRA.Core.Speech.SpeechFolders.Default,
                files.Exists,
                path => SpeechFiles.PlayMs(files.Read(path))),
        };
        // Item model paths line up by index with the executable's item model table. An empty file
        // name stays empty, so the lookups that follow can skip it by its length.
        var itemModels = tables.Models.Items.Select(m => m.FileName.Length == 0 ? "" : ModelRoot + ItemFolder + m.FileName).ToArray();
        // Adds the cached item lookups and the helm hair lookup; nothing is parsed until the walk
        // loop asks.
        game = WithItemModels(game, itemModels, tables, files);
        // FreshEntries is set before WithSavedLists runs, because MadeSlots is filled only when
        // FreshEntries is null.
        game = WithSavedLists(game with { FreshEntries = contents.FreshEntries }, save, exe);
        // A second with-expression sets Town once game.Texts exists. WithBooks then extends the
        // result using the area offsets.
        return (new WalkStart(game, geometry, modelFiles, contents.Objects, contents.CreatureModels)
        {
            Foliage = contents.Foliage,
            ItemModels = itemModels,
            MemberLook = new MemberDress(files).Of,
            HelmFitOf = HelmFitOf(files),
            CreatureModelOf = kind => contents.Summoned(kind)?.ModelName ?? "",
        } with
        {
            // Town content needs the texts, which in turn need all five text files, and LEFTUP.BMP
            // as well; otherwise it is null.
            Town = game.Texts is { } town && files.Exists("LEFTUP.BMP")
                ? TownContent.Load(files, exe, town.Strings) : null,
            Save = save,
            Reload = again => Load(again, files),
            FirstSegment = spoke => files.Exists(NewGameWorld.SegmentFile(spoke))
                ? SegmentReader.Parse(files.Read(NewGameWorld.SegmentFile(spoke))) : null,
        }).WithBooks(save.Spoke, files, exe, [.. areas.Select(a => a.Offset)]);
    }

    /// <summary>On a fresh level, one whose save carries no segment, the level's objects and segment are generated
    /// and the segment is put into the save; a saved segment yields no fresh objects.</summary>
    private static LevelObjects? Fresh(ref SaveGame save, IGameFiles files, InteriorMap interiors, MineGroupTable mines)
    {
        // A saved segment means the objects come from the save, so no fresh objects are generated.
        if (save.Segment is not null) return null;
        var (objects, segment) = LevelContents.Fresh(save.Spoke, files, interiors, mines);
        // Writing through ref is what lets the rest of Load see the generated segment.
        save = save with { Segment = segment };
        return objects;
    }

    private static List<StartingMember> Members(SaveGame save, IGameFiles files, GameExeTables tables,
        IReadOnlyList<ItemKind> kinds, out string[] modelFiles)
    {
        // Six entries indexed by each member's Slot; slots with no member stay null.
        modelFiles = new string[6];
        var members = new List<StartingMember>();
        foreach (var m in save.Members)
        {
            // The kind comes from the polymorph form, gender and model kind. The same kind picks
            // the model file and is passed to BodyModel.Load.
            var kind = (short)MemberForms.Model((short)m.Character.PolymorphForm, m.Character.Gender, m.Character.ModelKind);
            // When InRobes reports the member as robed, ModelName swaps in the robe variant of the
            // file.
            var modelFile = ModelName(tables.Models, kind, InRobes(m.Record, kinds));
            modelFiles[m.Slot] = modelFile;
            // A missing model file leaves model null. This gives the member empty ModelSets, and
            // Member then sets a half height of 0.
            var model = files.Exists(modelFile) ? ModelReader.Parse(files.Read(modelFile)) : null;
            var body = BodyModel.Load(model, m.Slot, kind);
            // Member builds the stat record and the positional state. The with-expression adds
            // fight data, body animations and attachments, eye parts, the saved spell memory, and
            // a RestoreMan delegate only when the save holds a man record. EyesShutAtLoad is true
            // only when the polymorph form is 0.
            var member = Member(m, model) with
                {
                    Fight = FightData.Member(m),
                    Animations = body.Animations, Attachments = body.Attachments, FrameMotion = body.FrameMotion,
                    EyeParts = ModelEyes.Parts(model),
                    EyesShutAtLoad = m.Character.PolymorphForm == 0,
                    ModelSets = model is null ? [] : MemberAnimation.Sets(model),
                    SpellMemory = m.SpellMemory,
                    VampireBoon = m.VampireBoon, SpecialOperation = m.SpecialOperation,
                    RestoreMan = m.Man is { } man ? c => LevelContents.ManFields(c, man) : null,
                    Frame = m.Man?.ObjectFrame ?? 0,
                };
            members.Add(member);
        }
        return members;
    }

    /// <summary>The saved mount records, each with the mount it belongs to: first those of the members, then those of
    /// the segment's creatures; a member or creature with no saved record carries none.</summary>
    private static List<(int Creature, MountRecord Record)> MountRecords(SaveGame save)
    {
        // Member records come first and creature records after. The int in each pair is the Mount
        // field, not a member slot.
        var records = new List<(int, MountRecord)>();
        records.AddRange(save.Members.Where(m => m.MountRecord is not null)
            .Select(m => ((int)m.Mount, MountRecordReader.Parse(m.MountRecord!))));
        // A save without a segment adds no creature records.
        records.AddRange((save.Segment?.Creatures ?? [])
            .Where(c => c.SavedMountRecord() is not null)
            .Select(c => ((int)c.Mount, MountRecordReader.Parse(c.SavedMountRecord()!))));
        return records;
    }

    /// <summary>The level's terrain and its placed interiors: an outdoor level's map, or recorded placements over the dungeons.</summary>
    private static (TerrainMap Terrain, InteriorMap Interiors) Terrain(
        int spokeNumber, IGameFiles files, GameExeTables tables)
    {
        // Spoke 3 gives SPOKE03, so its files are SPOKE03.TMR and SPOKE03.TOL.
        var spoke = $"SPOKE{spokeNumber:00}";
        // An outdoor level is recognised by its .TMR file alone. The matching .TOL object list is
        // then read without an existence check.
        if (files.Exists(spoke + ".TMR"))
        {
            var terrain = TerrainMapReader.Parse(files.Read(spoke + ".TMR"));
            return (terrain, LevelInteriorsReader.ForOutdoorSpoke(
                ObjectListReader.Parse(files.Read(spoke + ".TOL")), terrain));
        }
        // No terrain of its own: the placements recorded for the spoke name the dungeons put down.
        var placements = tables.DungeonPlacements.Where(p => p.Spoke == spokeNumber).ToArray();
        // A spoke with no terrain and no placement recorded for it cannot be loaded, so it throws.
        if (placements.Length == 0)
        {
            throw new ContentFormatException($"the save is on level {spokeNumber}, which has neither an outdoor map {spoke}.TMR nor a dungeon placement");
        }
        var placeholder = new TerrainMap(0, 0, ReadOnlyMemory<byte>.Empty, [], []);
        // The list passed on is a null entry followed by the spoke's placements, so two placements
        // give three entries.
        return (placeholder, LevelInteriorsReader.ForDungeon([null, .. placements]));
    }

    /// <summary>D6NPC.DAT's per-creature records: each one's gold, inventory treasure-list ids, price percent and
    /// trader, indexed by record id. Empty without the file.</summary>
    private static IReadOnlyList<StartingNpcRecord> NpcRecords(IGameFiles files)
    {
        if (!files.Exists(NpcFile)) return [];
        var table = NpcDatabase.Parse(files.Read(NpcFile));
        // The array is sized Count + 1 and indexed by record id, so with 120 records ids up to 120
        // fit. Any id with no record leaves a null slot.
        var records = new StartingNpcRecord[table.Records.Count + 1];
        foreach (var r in table.Records)
            records[r.Id] = new StartingNpcRecord((int)r.Gold, (short)r.InventoryTreasureA, (short)r.PricePercent, (short)r.Trader, (short)r.InventoryTreasureB);
        return records;
    }

    /// <summary>The NPC entries a spoke's segment carries, each as it was last left: its slot, creature, purse,
    /// stock, prices, flags, handlers, queued actions and waits. A save without a segment carries none.</summary>
    private static IReadOnlyList<StartingNpcState> NpcStates(SaveGame save)
        => save.Segment?.Npcs is { } npcs
            ? [.. npcs.Select(n => new StartingNpcState(n.ActiveSlot, n.Creature, n.Number, n.Purse, n.Stock,
                n.Prices, n.SellList, n.RunState, n.Trade, n.Flags, n.ByeRange, n.IdleSeconds, n.Handlers, n.YieldMark,
                [.. n.Acts.Select(a => new NpcAction(a.By, a.Act, a.Argument) { Resume = a.Resume, Extra = a.Extra, Talk = a.Text })],
                [.. n.Waits.Select(w => (w.Member, w.Kind, w.Resume, w.MsLeft))], SegmentNpcWaits.Of(n.WaitEntries)))]
            : [];

    /// <summary>The segment's saved message ids, with the queued messages and the places held with them.
    /// Absent without a segment.</summary>
    private static StartingMessageIds? MessageIds(SaveGame save)
        => save.Segment?.MessageIds is { } ids
            ? new StartingMessageIds(ids.Last, ids.Ids, ids.Npcs)
                { Queued = ids.Queued, Places = ids.Places }
            : null;

    /// <summary>The dialogue lexicon held in NPCDATA.PAK's first slot. Empty without the file.</summary>
    private static Lexicon ReadLexicon(IGameFiles files)
        => files.Exists("NPCDATA.PAK")
            ? LexiconReader.Read(DialoguePak.Slots(files.Read("NPCDATA.PAK"), 481, "NPCDATA.PAK")[0], "NPCDATA.PAK")
            : Lexicon.Empty;

    /// <summary>A dialogue pak's first scripts, one per slot number. Empty without the file.</summary>
    private static IReadOnlyList<DialogueScript> Scripts(
        IGameFiles files, string file, int slots, int count,
        Func<IReadOnlyList<byte[]>, int, DialogueScript> script)
    {
        // The slot count splits the pak, and only the first count slots become scripts. For
        // NPCDATA.PAK, 481 slots give scripts 0 to 159.
        if (!files.Exists(file)) return [];
        // The same slot split is read again in ReadLexicon; each call parses the file afresh.
        var all = DialoguePak.Slots(files.Read(file), slots, file);
        return [.. Enumerable.Range(0, count).Select(n => script(all, n))];
    }

    /// <summary>The strings the walk loop looks up: one base per character topic, each party member's name, every
    /// monster's and item's name worn by the monster and item pages, and the game font.</summary>
    private static StartingTexts? Texts(IGameFiles files, SaveGame save)
    {
        // Texts need all five listed files, and if any one is missing the whole record is null.
        // The fonts, the spell mask and the talk paks set further down are not part of this check.
        if (!(new[] { "D6STRING.DAT", "TEXTPAK.000", "D6FNT57.FNT", MonsterFile, ItemFile }).All(files.Exists)) return null;
        // Names go by slot, so a slot with no member keeps a null name.
        var memberNames = new string[6];
        foreach (var m in save.Members) memberNames[m.Slot] = m.Character.Name;
        // Monster kinds are numbered by record position from 1, so the first record is kind 1.
        var monsterNames = MonsterDatabase.Parse(files.Read(MonsterFile)).Records
            .Select((r, i) => (Kind: i + 1, r.Name)).ToDictionary(t => t.Kind, t => t.Name);
        // Item names and unidentified names by item number, from 1.
        var itemNames = new string[1000];
        // Index 0 stays empty, so item number n reads index n directly.
        var itemBaseNames = new string[1000];
        Array.Fill(itemNames, string.Empty);
        Array.Fill(itemBaseNames, string.Empty);
        var items = ItemDatabase.Parse(files.Read(ItemFile)).Records;
        // Item i goes to index i + 1. At most 999 items are taken, because the arrays hold 1000
        // entries and index 0 is left empty.
        for (var i = 0; i < items.Count && i + 1 < itemNames.Length; i++)
        {
            itemNames[i + 1] = items[i].Name;
            itemBaseNames[i + 1] = items[i].UnidentifiedName;
        }
        return new StartingTexts(
            TextReaders.ReadStrings(files.Read("D6STRING.DAT")),
            TextReaders.ReadMessages(files.Read("TEXTPAK.000")),
            TextReaders.ReadFont(files.Read("D6FNT57.FNT"), "D6FNT57.FNT"),
            memberNames, monsterNames, itemNames, itemBaseNames)
        {
            PanelFont = TextReaders.ReadFont(files.Read("D6FNT47.FNT"), "D6FNT47.FNT"),
            NewWordFont = TextReaders.ReadFont(files.Read("D6FNT53.FNT"), "D6FNT53.FNT"),
            TalkPaks = WalkStart.TalkPaks(files),
            SpellMask = IndexedPictureReader.Read(files.Read("SPELLMASK.BMP"), "SPELLMASK.BMP"),
        };
    }

    /// <summary>The start with the whole party stood at the placed statue's point and faced its angle,
    /// the way the game puts the party when it walks through one.</summary>
    public static WalkStart Placed(WalkStart start, IReadOnlyList<float> place)
    {
        // place holds x, y, z and then, at index 3, an angle. That angle becomes the second
        // component of the rotation, and the other components are 0.
        var at = new Vec3(place[0], place[1], place[2]);
        // Every member, whatever its group, gets the same position and the same walk goal. Every
        // camera rotation gets the same turn.
        var turned = new Vec3(0, place[3], 0);
        return start with
        {
            Game = start.Game with
            {
                Members = [.. start.Game.Members.Select(m => m with { Position = at, Angles = turned, WalkGoal = at })],
                CameraRotation = [.. start.Game.CameraRotation.Select(_ => turned)],
            },
        };
    }

    /// <summary>The number of walls the spoke's horizon ground gives at the point; 0 where it has none.</summary>
    public static int WallsAt(WalkStart start, IGameFiles files, float x, float z)
        => HorizonGround.Load(files, start.Game.Spoke)?.WallsAt(x, z) ?? 0;

    /// <inheritdoc cref="Placed(WalkStart, IReadOnlyList{float})" />
    public static WalkStart Placed(WalkStart start, IReadOnlyList<float> place, IGameFiles files, Action<int> walls)
    {
        // The walls callback gets the count before the placed start is built, and the count is 0
        // when the spoke has no horizon ground.
        walls(WallsAt(start, files, place[0], place[2]));
        return Placed(start, place);
    }

    /// <summary>The start with the party steered by the member put to the wheel instead.</summary>
    public static WalkStart Steered(WalkStart start, int member)
    {
        // A slot that matches no member leaves the start unchanged.
        var chosen = start.Game.Members.FirstOrDefault(m => m.Slot == member);
        if (chosen is null) return start;
        // ToArray copies the leaders, so the array in the incoming start is untouched. Only the
        // chosen member's group gets the new leader.
        var leaders = start.Game.BannerLeaders.ToArray();
        leaders[chosen.Group] = member;
        return start with
        {
            Game = start.Game with { Steered = member, CameraMan = member, BannerLeaders = leaders },
        };
    }

    /// <summary>The collision area of a placed interior; one with no level gets an empty hull.</summary>
    private static BspArea Area(PlacedInterior placed, BspLevel? bsp, ClipHullSizes sizes) =>
        bsp is null
            ? new BspArea(new BspMover(new CollisionHull([], [], new int[0][], [], []), [], sizes), placed.Origin)
            : new BspArea(new BspMover(BspCollisionData.ToCollisionHull(bsp), BspCollisionData.ToPlacedModels(bsp), sizes), placed.Origin)
              {
                  // One ambient light per BSP leaf, in leaf order. Areas with no BSP get none.
                  LeafLights = bsp.Leaves.Select(l => l.AmbientLight).ToArray(),
              };

    /// <summary>The model file of a creature kind; a robed party member wears the robe file.</summary>
    private static string ModelName(ModelNameTables models, short kind, bool robed)
    {
        const string Root = "models/pc/";
        // models.Monsters is indexed by kind for party forms and monsters alike. Kind 20 gives
        // models/monster/ plus its file name, and a robed kind 3 gives models/pc/ plus the robe
        // version of its file name.
        var file = models.Monsters[kind].Model.FileName;
        // Party members render from pc/, every monster from monster/.
        return kind >= 17 ? ModelRoot + MonsterFolder + file
            : Root + (robed ? ModelNameTables.RobeFile(file) : file);
    }

    /// <summary>
    /// Each of the three delegates caches by item number in its own dictionary, so a model is
    /// parsed at most once per number for each delegate. Out-of-range numbers, empty names and
    /// missing files cache 0, null or an empty list, so they are not retried.
    /// </summary>
    private static StartingGame WithItemModels(StartingGame game, string[] itemModels, GameExeTables tables, IGameFiles files)
    {
        var itemPoints = new Dictionary<int, ModelAttachments?>();
        var itemFrames = new Dictionary<int, IReadOnlyList<int>>();
        var itemGroups = new Dictionary<int, int>();
        return game with
        {
            ItemPolygonGroups = number =>
                itemGroups.TryGetValue(number, out var count) ? count
                    : itemGroups[number] = number >= 0 && number < itemModels.Length && itemModels[number].Length > 0
                                           && files.Exists(itemModels[number])
                        ? ModelEyes.Parts(ModelReader.Parse(files.Read(itemModels[number]))) : 0,
            ItemAttachments = number =>
                itemPoints.TryGetValue(number, out var p) ? p
                    : itemPoints[number] = number >= 0 && number < itemModels.Length && itemModels[number].Length > 0
                                           && files.Exists(itemModels[number])
                        ? BodyAttachments.Of(ModelReader.Parse(files.Read(itemModels[number]))) : null,
            ItemTextureFrames = number => itemFrames.TryGetValue(number, out var f) ? f
                : itemFrames[number] = number >= 0 && number < tables.Models.Items.Count
                    ? LevelContents.AnimatedTextureFrames(tables.Models.Items[number], files, tables)
                    : new List<int>(),
            HelmHair = HelmHairOf(files),
        };
    }

    /// <summary>The hair style the helms file gives a model wearing a helm, if any.</summary>
    private static Func<int, int, short?> HelmHairOf(IGameFiles files)
    {
        // The helms file is parsed once, when the delegate is made. Without the file every lookup
        // returns null.
        var helms = files.Exists(HelmFile) ? HelmDatabase.Parse(files.Read(HelmFile)) : null;
        return (model, helm) => helms?.Find(model, helm)?.HairStyle;
    }

    /// <summary>How a helm sits on a model, from the helms file; no fit where the file has no entry.</summary>
    private static Func<int, int, SceneFit> HelmFitOf(IGameFiles files)
    {
        // A separate parse of the helms file from HelmHairOf. Without the file, or with no entry,
        // the fit is SceneFit.None.
        var helms = files.Exists(HelmFile) ? HelmDatabase.Parse(files.Read(HelmFile)) : null;
        return (model, helm) => helms?.Find(model, helm) is { } attachment
            ? Screens.HelmFit.Of(attachment) : SceneFit.None;
    }

    /// <summary>Adds the saved made slots, the fountains with their saved timers, the obelisks, the mount records
    /// and the event sounds.</summary>
    private static StartingGame WithSavedLists(StartingGame game, SaveGame save, ExeImage image)
    {
        // MadeSlots is built only for a saved level, that is when FreshEntries is null and the
        // segment carries events; otherwise it is null.
        game = game with
        {
            MadeSlots = game.FreshEntries is null && save.Segment?.Events is { } events
                ? new LevelMadeSlots(events.Slots.EncounterIndex, events.Slots.Encounters, events.Slots.FaunaIndex, events.Slots.Fauna,
                    events.Slots.Conjured, events.Slots.ConjureTime, events.Slots.ConjureTurn,
                    events.WorldItemList().PurgeIndex, events.WorldItemList().Entities)
                : null,
            Fountains = WithTimers(FountainTableReader.Read(image), save.FountainTimers),
            Obelisks = ObeliskTablesReader.Read(image),
            MountRecords = MountRecords(save),
            EventSounds = EventSoundTableReader.Read(image),
        };
        return game;
    }

    /// <summary>Reads each fountain's six timers back out of the saved list, when its length fits the fountains.</summary>
    private static Fountain[] WithTimers(Fountain[] fountains, IReadOnlyList<int> timers)
    {
        // Six timers per fountain. With 4 fountains the saved list must hold exactly 24, and timer
        // 13 lands in fountain 2 at position 1.
        const int TimersPerFountain = 2 * 3;
        // Any other length leaves every fountain's timers as read from the image.
        if (timers.Count != fountains.Length * TimersPerFountain) return fountains;
        // Writes into the arrays just read, so the array returned is the same one passed in.
        for (var i = 0; i < timers.Count; i++) fountains[i / TimersPerFountain].Timer[i % TimersPerFountain] = timers[i];
        return fountains;
    }

    /// <summary>The character record's portrait number: 55 when the head item's flag is set, otherwise the record's
    /// own portrait word unless the summon flag is set, in which case 50 or 49.</summary>
    internal static short PortraitOf(IReadOnlyList<byte> record)
    {
        // Words are little-endian, and a word past the end of a short record reads as 0.
        short Word(int at) => record.Count < at + 2 ? (short)0 : (short)(record[at] | record[at + 1] << 8);
        if (record.Count > HeadItemOffset && (record[HeadItemOffset] & 0x2) != 0) return 55;
        // Word 10082 equal to 1 picks 50 when word 24 is nonzero and 49 when it is zero. Otherwise
        // the result is word 306, so bytes 0x12, 0x00 there give 18.
        return Word(10082) != 1 ? Word(306)
            : (short)(Word(24) != 0 ? 50 : 49);
    }

    /// <summary>
    /// Passes the low 16 bits of the model picture dword and of the dress item dword.
    /// </summary>
    private static bool InRobes(IReadOnlyList<byte> record, IReadOnlyList<ItemKind> kinds) =>
        MemberForms.InRobes((short)(Dword(record, ModelPictureOffset) & 0xFFFF), (short)(Dword(record, DressItemOffset) & 0xFFFF), kinds);

    /// <summary>
    /// Little-endian, and a record shorter than at + 4 reads 0; bytes 01 02 00 00 give 0x0201,
    /// which is 513.
    /// </summary>
    private static int Dword(IReadOnlyList<byte> record, int at) =>
        record.Count < at + 4 ? 0 : record[at] | record[at + 1] << 8 | record[at + 2] << 16 | record[at + 3] << 24;

    /// <summary>The saved character's creature-level stat record.</summary>
    private static StartingMember Member(SavedMember m, Model? model)
    {
        // Reading a short record never fails: each single byte is checked against Count, and each
        // dword goes through Dword. The model picture dword is split, with its low 16 bits as
        // ModelPicture and its high 16 bits as PortraitChoice.
        var stats = new PartyMember
        {
            Race = m.Character.Race, Sex = m.Character.Gender, ClassCode = m.Character.ClassCode, BodySize = m.Character.BodySize,
            UseListKind = m.Record.Count > 10079 ? m.Record[10079] : (byte)0,
            FightJumpState = m.Record.Count > FightJumpStateOffset ? m.Record[FightJumpStateOffset] : (byte)0,
            Experience = Dword(m.Record, ExperienceOffset), Portrait = PortraitOf(m.Record),
            NextLevelExperience = Dword(m.Record, 276),
            Alignment = (short)(Dword(m.Record, AlignmentOffset) & 0xFFFF),
            SecondAlignment = (short)(Dword(m.Record, AlignmentOffset) >> 16),
            Capacity = (short)(Dword(m.Record, CapacityOffset) & 0xFFFF),
            Age = Dword(m.Record, AgeOffset), Level = (short)(Dword(m.Record, LevelOffset) & 0xFFFF),
            MaxHitPoints = (short)(m.Sheet?.CreatureWords.MaxHitPoints ?? 0),
            ModelPicture = (short)(Dword(m.Record, ModelPictureOffset) & 0xFFFF),
            Likeness = m.Record.Count > LikenessOffset + 1 ? m.Record[LikenessOffset] : (byte)0,
            LikenessMark = m.Record.Count > LikenessOffset + 1 ? m.Record[LikenessOffset + 1] : (byte)0,
            HeadItemFlags = m.Record.Count > HeadItemOffset ? m.Record[HeadItemOffset] : (byte)0,
            PortraitChoice = (short)(Dword(m.Record, ModelPictureOffset) >> 16),
            WisdomTest = (short)m.Character.PolymorphForm,
        };
        // Stops at whichever runs out first, the stat array or the record bytes after
        // RoleLevelsOffset.
        for (var i = 0; i < stats.RoleLevels.Length && RoleLevelsOffset + i < m.Record.Count; i++)
            stats.RoleLevels[i] = m.Record[RoleLevelsOffset + i];
        // CopyTo writes from index 0 and needs each stat array to be at least as long as the
        // character's array.
        m.Character.Abilities.ToArray().CopyTo(stats.Abilities, 0);
        m.Character.SkillPoints.ToArray().CopyTo(stats.SkillPoints, 0);
        m.Character.TraitWords.ToArray().CopyTo(stats.TraitWords, 0);
        // MoveFlags is split, with the low byte as MoveFlags and the high byte as MoveFlags2. The
        // half height is the frame-0 model height times 0.5, or 0 with no model.
        return new StartingMember(m.Slot, stats, m.Character.Player, m.Character.PartyGroup, m.Character.PartyFollow,
            m.Position, m.Angles, m.AiFlags, m.Visible, m.WalkGoal, m.LastStep,
            m.Height, m.Character.WalkSpeed, m.Target, m.Riding, m.Mount, (QUAVIRA.Core.Physics.MoveFlags)(byte)m.MoveFlags, (MoveFlags2)(byte)(m.MoveFlags >> 8),
            (PhysicsState)m.PhysicsState, m.FallTime, m.ImpulseDirection, m.ImpulseSpeed, m.Character.LifeState,
            model is null ? 0f : model.Height(0) * HalfHeight, DefaultRadius);
    }

    /// <summary>
    /// Unlike Members, this loads a model on demand for any kind. It returns null for out-of-range
    /// kinds, for kinds with no file name and for missing files, and it re-parses on every call.
    /// </summary>
    private static Func<MemberModelRead, StartingBodyModel?> MemberModels(IGameFiles files, GameExeTables tables) =>
        read =>
        {
            var kind = read.Kind;
            if (kind < 0 || kind >= tables.Models.Monsters.Count) return null;
            if (tables.Models.Monsters[kind].Model.FileName.Length == 0) return null;
            var path = ModelName(tables.Models, (short)kind, read.Robed);
            if (!files.Exists(path)) return null;
            var model = ModelReader.Parse(files.Read(path));
            // FixUps picks BodyModel.Load with the member and kind; otherwise the plain
            // BodyModel.Read is used.
            var body = read.FixUps ? BodyModel.Load(model, read.Member, kind) : BodyModel.Read(model, read.Member);
            // The full frame-0 height is returned, and half of it goes in as the half height.
            var height = model.Height(0);
            return new StartingBodyModel(body.Animations, body.Attachments, body.FrameMotion, ModelEyes.Parts(model), height,
                height * HalfHeight, DefaultRadius);
        };
}
