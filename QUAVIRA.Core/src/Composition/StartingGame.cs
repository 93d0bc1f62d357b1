using System.Runtime.InteropServices;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Encounters;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The results of the start: whether a game was restored or begun afresh, its principal party, and the
/// party-facing state that start couldn't hold. Between them the members and the creatures are the characters in the
/// world; the game's Charactr allocates both its records in the one arena, so they are read from that one.
/// </summary>
public sealed record StartingGame(
    int Spoke,
    IReadOnlyList<int> PartySlots,
    IReadOnlyList<int> BannerLeaders,
    int Steered,
    int CameraMan,
    IReadOnlyList<Vec3> CameraRotation,
    bool OwnCamera,
    uint WorldClockSeconds,
    IReadOnlyList<StartingMember> Members)
{
    /// <summary>
    /// Empty unless the start sets it. CreatureCount is a separate init value, and nothing here
    /// keeps it equal to Creatures.Count, so set both together. Record equality compares this list,
    /// like the other list members, by reference and not by its contents.
    /// </summary>
    public IReadOnlyList<StartingCreature> Creatures { get; init; } = Array.Empty<StartingCreature>();
    /// <summary>
    /// Defaults to true, so a record built without setting it reads as restored from a save. A
    /// fresh start has to set false explicitly, or it is taken for a restore.
    /// </summary>
    public bool RestoredFromSave { get; init; } = true;
    /// <summary>
    /// False unless the start sets it. Unlike RestoredFromSave, leaving it out means "not from
    /// another segment".
    /// </summary>
    public bool FromOtherSegment { get; init; }
    /// <summary>
    /// False unless the start sets it.
    /// </summary>
    public bool FollowsAnotherWorld { get; init; }
    /// <summary>
    /// Set on its own, apart from Creatures. It stays 0 when left out, even if Creatures holds
    /// entries.
    /// </summary>
    public int CreatureCount { get; init; }
    /// <summary>
    /// Holds null, not an empty list, when the start doesn't set it. The null! only silences the
    /// nullable warning, so a start that fills nothing here leaves a null that a read will trip on.
    /// </summary>
    public IReadOnlyList<StartingEntry> FreshEntries { get; init; } = null!;
    /// <summary>
    /// Null when the start didn't gather events. The nullable type says so, unlike FreshEntries,
    /// which claims non-null.
    /// </summary>
    public StartingEvents? Events { get; init; }
    /// <summary>
    /// Null when no texts were gathered.
    /// </summary>
    public StartingTexts? Texts { get; init; }
    /// <summary>
    /// Null when no navigation data was gathered.
    /// </summary>
    public StartingNav? Nav { get; init; }
    /// <summary>
    /// The item kinds read from Items, for the items the party holds; each is a model to draw. The kind's
    /// model, colour, weight and value the player reads; the hold slot its posture is read from.
    /// </summary>
    public IReadOnlyList<ItemKind> ItemKinds { get; init; } = Array.Empty<ItemKind>();
    /// <summary>
    /// Many spell kinds - each with the model, colour, frames, the element it deals and its own sounds - as read
    /// from Spells; cast the player reads consumes the mana and raises the stamina instead (SPELLS.PAS:564).
    /// Zeroed sounds and frames where the file's record is short (SPELLS.PAS:213,228).
    /// </summary>
    public IReadOnlyList<SpellFacts> Spells { get; init; } = Array.Empty<SpellFacts>();
    /// <summary>
    /// The picture size of each item icon (ITEMS.DAT). The game fills the grid cell up to one (ITEMS.PAS:1892);
    /// focusing an item tells the player how much of the item's model is showing.
    /// </summary>
    public IReadOnlyList<IconSize> ItemIcons { get; init; } = Array.Empty<IconSize>();
    /// <summary>
    /// The burst type's objects (PARTICLE.DAT): the scatter the game throws once, offset above the emitter and
    /// twirled and thrown outward and up, each falling under gravity to die within a second or two
    /// (EFFECTS.PAS:3335).
    /// </summary>
    public IReadOnlyList<BurstType> BurstTypes { get; init; } = Array.Empty<BurstType>();
    /// <summary>
    /// The frames out of an effect set's list (EFFECTS.DAT): the picture the ball of a charged missile draws as it
    /// spins and the frames that cast animates (EFFECTS.PAS:923,1972).
    /// </summary>
    public IReadOnlyList<int> EffectSetFrames { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Each effect set's ball and magic pictures, in file order from zero, with the size the game sets the ball's
    /// sides to - 1.50 beside a missile's model, else 0.15 (EffectSet.Load: EFFECTS.PAS:908–910 — Picture[1] and
    /// Picture[2] from the first two records, Picture[0] being the game's own Verflucht.vbf; Item.Create:
    /// ITEMS.PAS:9762–9772) - and, for the ingredient sets, the picture each item draws.
    /// </summary>
    public IReadOnlyList<EffectSetPicture> EffectSetPictures { get; init; } = Array.Empty<EffectSetPicture>();
    /// <summary>
    /// The twisted master's footprint (NPC 14: model 3, block 585, exactly the game's instance size 0.585 x 0.585,
    /// modelsize 7). Not in the shipped NPCS.DAT, so stated: WarSpell.Go scans the monsters for it and calls
    /// CreateSummon - the sorcerer's summon, near the fountain (WARSPELL.PAS:278,300). (0,0) where the set's record
    /// names no model.
    /// </summary>
    public (int ModelOrdinal, int Block) TwistedMasterSize { get; init; }
    /// <summary>
    /// Each effect model's kind (EFFECTS.DAT field 8 per GRAFFXDAT.PAS:391), with the first frame of its balls
    /// and the count of the frame stream walked from there (field 10), where its list holds any (EffectSet.Load:
    /// EFFECTS.PAS:944–949, Effect.Create: EFFECTS.PAS:2201–2205). Every set's slot, whether a ball's life-bound
    /// model tells the sprite's radius or a shot's onward line.
    /// </summary>
    public IReadOnlyDictionary<EffectModelKind, EffectModelFrames> EffectModelFrames { get; init; } =
        new Dictionary<EffectModelKind, EffectModelFrames>();
    /// <summary>
    /// The summon a projectile makes when it dies (NPCHandler.CreateSummon: CHARACTR.PAS:7018). Shipped NPCS.DAT
    /// names no summon (both 0), so the fountain's twisted master (NPC 14 — WARSPELL.PAS:300) is where the wire is
    /// exercisable; the summoned shield and ball light sort last (Charactr.Initialize: CHARACTR.PAS:4519).
    /// </summary>
    public Func<int, StartingCreature?> Summoned { get; init; } = _ => null;
    /// <summary>
    /// The member's model, as its record reads (MemberModel):
    /// CHARACTR.PAS:3137–3141). Carries the first terrain slot too: the body's polygon groups start where the
    /// tile's (CHARACTR.PAS:4700–4703).
    /// </summary>
    public Func<MemberModelRead, StartingBodyModel?> MemberModelOf { get; init; } = _ => null;
    /// <summary>
    /// The held weapon's model and the sockets it attaches by. The game snapshots this at the hold packet
    /// (GAME.PAS:1488), the grip ring by whiles later (GAME.PAS:1531).
    /// </summary>
    public Func<int, ModelAttachments?> ItemAttachments { get; init; } = _ => null;
    /// <summary>
    /// The model's first terrain group (the game's ModelBox.First, BSP/Model.PAS:184), the offset the instance's
    /// polygon groups start at (CHARACTR.PAS:4700–4703); 0 where nothing is recorded.
    /// </summary>
    public int FirstTerrainSlot { get; init; }
    /// <summary>
    /// The group a drawn item's own polygons start at: a model shared by many items, each taking a run of its
    /// polygon groups (ITEMS.PAS:7930–7936).
    /// </summary>
    public Func<int, int> ItemPolygonGroups { get; init; } = _ => 0;

    /// <summary>The item's animation frames (none where nothing is recorded).</summary>
    public Func<int, IReadOnlyList<int>> ItemTextureFrames { get; init; } = _ => Array.Empty<int>();
    /// <summary>
    /// The runtime model's helm over a head hair style (CHARACTR.PAS:3262–3289; 1–6; absent where 0).
    /// </summary>
    public Func<int, int, short?> HelmHair { get; init; } = (_, _) => null;
    /// <summary>The four character tables: kind, class, degree and sex of each game character (CHARACTR.DAT).</summary>
    public required CharacterTables Characters { get; init; }
    /// <summary>
    /// The spell-object places, the spell-place twin of the item ones: one per spell record by
    /// position; the caster, spell and slot the object's own step reads (SPELLOBJ.PAS:766).
    /// </summary>
    public IReadOnlyList<SpellPlace> SpellPlaces { get; init; } = Array.Empty<SpellPlace>();
    /// <summary>
    /// The picture's length, for the release's delayed stop (200 where no format reader reaches).
    /// </summary>
    public Func<int, int> SoundLengthMs { get; init; } = null!;
    /// <summary>
    /// The fight sounds this start read from DATA.TX: the spell kind's held loop and hit, and the animation's
    /// gather, warmup and release. Empty was the narrow reader's silence and stays silence.
    /// </summary>
    public FightSounds FightSounds { get; init; } = new FightSounds(
        [.. new int[10]], [.. new int[3]], [.. new int[3]], [.. new int[3]], [.. new int[9]])
    {
        MagicHit = [.. new int[5]],
    };
    /// <summary>
    /// The level's bottom entity names, by polygon group, read from the last model the BSP read loaded
    /// (Terrain.Load: TERRAIN.PAS:916-924). The trigger names (MAP.DAT record 17) are resolved from them, and a
    /// loader over a single-model file (the arena - MODEL.DAT, no trigger list in it) the empty list.
    /// </summary>
    public IReadOnlyList<BspEntityName> EntityNames { get; init; } = Array.Empty<BspEntityName>();
    /// <summary>
    /// The map's props (MAP.DAT record 21 by NPC number, PROMAP.DAT by the unit's search number - one set per
    /// map, the build pairing them), keyed by NPC number.
    /// </summary>
    public Dictionary<int, StartingProp> Props { get; init; } = new();
    /// <summary>
    /// The make an NPC record names, as the game builds it (Prop.Create: PROPS.PAS:1378; the model ordinal
    /// resolved at the models' read.
    /// </summary>
    public Func<int, Vec3, Vec3, NewProp> PropMaker { get; init; } = null!;
    /// <summary>
    /// The crate effects (MISC.DAT, the crates' 100-byte records), by crate number, acquire sound first
    /// (PropCrate.cs.CreateEffect).
    /// </summary>
    public IReadOnlyList<(short AcquireSound, short SuccessSound)> CrateEffects { get; init; } =
        Array.Empty<(short, short)>();
    /// <summary>
    /// The teleporter frames read from each one's dependency (TELEPORT.PAS:1902,1932) - none shipped, all
    /// unsupported, and the state is the place a set frame is kept until one is.
    /// </summary>
    public PortalState Portals { get; init; } = null!;
    /// <summary>The dialogue state's bit record per saved mind, file order (NPC.bin@8).</summary>
    public IReadOnlyList<uint> NpcMindBits { get; init; } = Array.Empty<uint>();
    /// <summary>The dead-stop interval in ticks (NPCPATHS.PAS:182).</summary>
    public int NpcStopTime { get; init; }
    /// <summary>
    /// The message log's ids as the depiction map read MESSAGES.TX (MESSAGES.PAS:14-/:180-: Mes_Save, Mes_Load,
    /// Level, Got and Need, the ability checks' names and the Jail's pathway).
    /// </summary>
    public StartingMessageIds? MessageIds { get; init; }
    /// <summary>
    /// Safekeeping's level, 0-4 (PLAYER.bin@2838) - the Buy script's charge and the fountain's heal read it
    /// (BUY.PAS:203; WARSPELL.PAS:277).
    /// </summary>
    public int SafeMode { get; init; } = 1;
    /// <summary>
    /// Difficulty's level, 1-3 (PLAYER.bin@2839) - the fountain's monster count reads it (WARSPELL.PAS:277).
    /// </summary>
    public int Difficulty { get; init; } = 1;
    /// <summary>The player's view distance in metres.</summary>
    public int ViewDistance { get; init; } = 12;
    /// <summary>How the depicted map draws its foliage (the enlarging mode of DEPICT.PAS:812).</summary>
    public FoliageDraw Foliage { get; init; } = new FoliageDraw(0, 1);
    /// <summary>Each map prop's animation texture set, by NPC number, 0 where it has none (PROP.DAT:602).</summary>
    public IReadOnlyList<int> PropTextureFrames { get; init; } = Array.Empty<int>();
    /// <summary>The overland beasts, by NPC number - the horse, the turtle, the seal (MOUNT.DAT).</summary>
    public IReadOnlyList<(int NpcId, MountRecord Record)> MountRecords { get; init; } = Array.Empty<(int, MountRecord)>();
    /// <summary>The traps, in the order the file lists them (TRAP.DAT, PropTrap.Load: PROPS.PAS:809).</summary>
    public IReadOnlyList<Trap> Traps { get; init; } = Array.Empty<Trap>();
    /// <summary>Each treasure record's entries, in file order (TREASURE.DAT, Treasure.Load: ITEMS.PAS:9907).</summary>
    public IReadOnlyList<IReadOnlyList<TreasureEntry>> TreasureRecords { get; init; } =
        Array.Empty<IReadOnlyList<TreasureEntry>>();
    /// <summary>Each table's picks, by key (TREASUR1.DAT - TREASUR7.DAT).</summary>
    public IReadOnlyList<TreasureList> TreasureLists { get; init; } = Array.Empty<TreasureList>();
    /// <summary>The random's seed (Game.Run: GAME.PAS:225).</summary>
    public uint RandomSeed { get; init; } = 1;
    /// <summary>What a ready stop reads (Character.CircleDone/Moving: CHARACTR.PAS:4851,4898): the level's
    /// jump lines and the the prop's own programs (GET.DAT by LastTarget and Kind).</summary>
    public (IReadOnlyList<int> Jumps, IReadOnlyList<int> Lands)? Ready { get; init; }
    /// <summary>Where the characters stand for the report (assembly: the party to its slot's wake, a monster to
    /// its prop's) - ready's LastTarget (Positions.DistanceXZ).</summary>
    public IReadOnlyList<int> ReadyTargets { get; init; } = null!;
    /// <summary>What a group's members emit (Item.Create: ITEMS.PAS:9770): sixteen a party's, six a monster's
    /// - the lanterns and the cages, with the spell lights (SpelLight.Create: SPELLS.PAS:1125). For the
    /// per-character pools Cast reaches (CHARACTR.PAS:4640).</summary>
    public TorchLights Torches { get; init; } = new();
    /// <summary>
    /// A second TorchLights, apart from Torches. Each property initializer runs per construction,
    /// so every StartingGame gets two distinct objects. A with-expression copies only the
    /// reference, though, so a copy made with "with" shares both pools, and Props, with the record
    /// it came from.
    /// </summary>
    public TorchLights SpellLights { get; init; } = new();
    /// <summary>
    /// What each party member holds, by hold slot (item ordinal; -1 empty; Hands.Held/Pockets/Pouches/Weapons:
    /// ITEMS.PAS:6842/6848/6853/6859 - item ordinals, not kind ids).
    /// </summary>
    public (IReadOnlyList<int> Held, IReadOnlyList<int> Pockets, IReadOnlyList<int> Pouches, IReadOnlyList<int> Weapons)
        Held { get; init; } = new((IReadOnlyList<int>)Array.Empty<int>(), (IReadOnlyList<int>)Array.Empty<int>(),
            (IReadOnlyList<int>)Array.Empty<int>(), (IReadOnlyList<int>)Array.Empty<int>());
    /// <summary>The items in the party's SHARED Spiritual Eye pouch, in order. A sighting names what is in it
    /// (ITEMS.PAS:12481).</summary>
    public IReadOnlyList<int> SpiritEye { get; init; } = new int[6];
    /// <summary>
    /// Each NPC's bit-field status (0 active; 8 the first time spoken to, 4 since spoken to; NPC.bin -
    /// CHARACTR.PAS:1018,1024), indexed by the NPC's ordinal. The dialogue's gate tests and its flag edits
    /// both follow.
    /// </summary>
    public IReadOnlyList<short> NpcStatus { get; init; } = Array.Empty<short>();
    /// <summary>
    /// The NPCs' dialogue scripts (NPCSCRIP.TX by NPC number - the catalogue names each by its long name in the
    /// shipped text), and, by the member's own script number, the party guild's (PlayerGuilds.ScriptByNpc:
    /// NPCS.PAS:954; Player.LoadDialogues: PLAYER.PAS:1659) - the dialogue's script the moment one speaks.
    /// </summary>
    public IReadOnlyList<DialogueScript> NpcScripts { get; init; } = Array.Empty<DialogueScript>();
    /// <summary>
    /// The guild half of the scripts described above, looked up by the member's own script number
    /// rather than by NPC number. It is kept apart from NpcScripts so the two numberings never
    /// collide. Empty by default.
    /// </summary>
    public IReadOnlyList<DialogueScript> GuildScripts { get; init; } = Array.Empty<DialogueScript>();
    /// <summary>
    /// Defaults to Lexicon.Empty rather than null, so a start that reads no lexicon still hands out
    /// a usable one.
    /// </summary>
    public Lexicon Lexicon { get; init; } = Lexicon.Empty;
    /// <summary>The records the participation set is made of (NPC.bin): ordinal, number and position.</summary>
    public IReadOnlyList<StartingNpcRecord> NpcRecords { get; init; } = Array.Empty<StartingNpcRecord>();
    /// <summary>The optional tail's three words (NPC.bin:8): presence, language and the sorcerer's completion.</summary>
    public IReadOnlyList<StartingNpcState> NpcStates { get; init; } = Array.Empty<StartingNpcState>();
    /// <summary>
    /// The hazard pools by map order (MISC.DAT, Stoneface.Select), two here, harmed every fifth dialogue
    /// tick when stood in (IMINE.PAS:2001).
    /// </summary>
    public IReadOnlyList<HazardKind> Pools { get; init; } = Array.Empty<HazardKind>();
    /// <summary>The map's event sounds (EVENTS.DAT sound after sound - ;EVENTS.PAS:564).</summary>
    public EventSoundRecords EventSounds { get; init; } = EventSoundRecords.None;
    /// <summary>The deliverance word's places (OBELISK.DAT, Obelisk.Shrine: OBELISK.PAS:133).</summary>
    public ObeliskPlaces Obelisks { get; init; }
    /// <summary>
    /// The hazard fires by map order (MISC.DAT, Stoneface.Select), two here. An enter releases the character
    /// after two ticks; the enter's damage the Fire events carry.
    /// </summary>
    public IReadOnlyList<HazardKind> Fires { get; init; } = Array.Empty<HazardKind>();
    /// <summary>The map's fountains - FOUNT1 to FOUNT3 per map, and the word's refills of them.</summary>
    public IReadOnlyList<Fountain> Fountains { get; init; } = Array.Empty<Fountain>();
    /// <summary>The wandering-monster table (ENCOUNT.DAT).</summary>
    public EncounterTables EncounterTables { get; init; } = EncounterTables.None;
    /// <summary>
    /// Which slots this load read from the save's own section; the rest are the shipped files read once at
    /// type's load (Level.Load: LEVEL/BIN/LEVELOBJ.PAS:119-121). The split the write consumes.
    /// </summary>
    public LevelMadeSlots MadeSlots { get; init; }
    /// <summary>
    /// What this load read of SPEECH.DAT - the file name, to be tried once per dialogue visit after the person's
    /// most recent message (SpeechFile.Temp: FILES.PAS:581), and that file's own kind names
    /// (SpeechFile.LoadBankNames: FILES.PAS:528).
    /// </summary>
    public SpeechFileFacts Speech { get; init; } = SpeechFileFacts.None;
}
