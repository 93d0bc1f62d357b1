using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Maps;
using QUAVIRA.Content.Records;
using QUAVIRA.Content.Saves;
using QUAVIRA.Content.Text;
using QUAVIRA.Core;
using QUAVIRA.Core.Automap;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// One transition's arrival state — the seam between a Screen 1 choice and a
/// playing level. It carries the <see cref="Game"/> and its <see cref="Level"/>,
/// the members' models, the scenic dressing (<see cref="Objects"/>), and the
/// items the party walks with (<see cref="ItemModels"/>).
/// </summary>
public sealed record WalkStart(
    StartingGame Game,
    WalkLevelData Level,
    IReadOnlyList<string> MemberModels,
    IReadOnlyList<ScenicObject> Objects,
    IReadOnlyDictionary<int, ScenicCreature> CreatureModels)
{
    /// <summary>
    /// Defaults to empty rather than null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<ScenicFoliage> Foliage { get; init; } = Array.Empty<ScenicFoliage>();
    public IReadOnlyList<string> ItemModels { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The member's look for a party member and the items it carries. The default
    /// answers <see langword="null"/> for every member.
    /// </summary>
    public Func<PartyMember, IReadOnlyList<ItemKind>, MemberLook> MemberLook { get; init; } = (_, _) => null;

    /// <summary>
    /// How a helmet choice sits on a creature's head. The default is no fit.
    /// </summary>
    public Func<int, int, SceneFit> HelmFitOf { get; init; } = (_, _) => SceneFit.None;

    /// <summary>
    /// Creature kind → model name. The default answers an empty name.
    /// </summary>
    public Func<int, string> CreatureModelOf { get; init; } = _ => "";

    /// <summary>
    /// The seeded rosters for the town the walk came from, or
    /// <see langword="null"/> when the walk came from nowhere seeded.
    /// </summary>
    public TownContent Town { get; init; }

    /// <summary>
    /// The walk's snapshot, or <see langword="null"/> when the walk has none.
    /// </summary>
    public SaveGame Save { get; init; }

    /// <summary>
    /// The raw bytes carried with the arrival, or an empty memory when there are none.
    /// </summary>
    public ReadOnlyMemory<byte> SaveBytes { get; init; }

    /// <summary>
    /// The level's own map (LEVELnn.DAT), or <see langword="null"/> when the walk has
    /// none.
    /// </summary>
    public LevelMapFile MapFile { get; init; }

    /// <summary>
    /// The new-character chooser's content, loaded on demand, or
    /// <see langword="null"/> when the game's creation files are absent.
    /// </summary>
    public Func<CreationContent> Creation { get; init; }

    /// <summary>
    /// The arrival with its owned content assembled — the level's map file, the
    /// interior origins, the automap wall pictures, the note and journal fonts, the
    /// journal names and the creation content — read from the game files, absences
    /// left empty.
    /// </summary>
    internal WalkStart WithBooks(int spoke, IGameFiles files, ExeImage image, IReadOnlyList<Vec3> interiorOrigins)
    {
        // An absent font file yields null instead of failing the read, so every font property may
        // be null after this call.
        FontMetrics Font(string file) =>
            files.Exists(file) ? TextReaders.ReadFont(files.Read(file), file) : null;
        // Both journal fonts are read into locals first because the pair is built only when both
        // exist; one missing leaves JournalFonts null rather than half-filled.
        FontMetrics journalText = Font("D6FNT47.FNT");
        FontMetrics journalHeading = Font("D6FNT48.FNT");
        // The with-expression copies this record and leaves the original unchanged; properties not
        // listed here keep their current values.
        return this with
        {
            MapFile = files.Exists(LevelMapFile.FileName(spoke))
                ? LevelMapFile.Parse(files.Read(LevelMapFile.FileName(spoke))) : null,
            InteriorOrigins = interiorOrigins,
            MapPictures = AutomapPictures.Read(files),
            NoteFont = Font("D6FNT40.FNT"),
            JournalFonts = journalText != null && journalHeading != null
                ? new JournalFonts(journalText, journalHeading) : null,
            JournalNames = JournalSource.Names(
                files.Exists("D6NPC.DAT")
                    ? NpcDatabase.Parse(files.Read("D6NPC.DAT")) : null, image),
            Creation = files.Exists("LEFTUP.BMP") ? () => CreationContent.Load(files) : null,
        };
    }

    /// <summary>
    /// The talk packs 0-99 keyed by their number, an absent file simply missing.
    /// </summary>
    internal static Dictionary<int, TextPak> TalkPaks(IGameFiles files)
    {
        var talk = new Dictionary<int, TextPak>();
        // Only packs 0 to 99 are looked for; a pack numbered 100 or above is never read.
        for (int n = 0; n < 100; n++)
        {
            // D3 pads to three digits, so pack 7 is read from "pctalk/TALKPAK.007".
            string file = $"pctalk/TALKPAK.{n:D3}";
            // A missing pack leaves no key at all, so callers must check for the number rather
            // than expect a null entry.
            if (files.Exists(file)) talk[n] = TextReaders.ReadMessages(files.Read(file));
        }
        return talk;
    }

    /// <summary>
    /// The note screen's font (D6FNT40.FNT) and the journal's two-font pair
    /// (D6FNT47 names + D6FNT48 body). Null where the game's own file is absent.
    /// </summary>
    public FontMetrics NoteFont { get; init; }
    /// <summary>
    /// Null unless both D6FNT47.FNT and D6FNT48.FNT exist.
    /// </summary>
    public JournalFonts JournalFonts { get; init; }

    /// <summary>
    /// The journal's names table, read from D6NPC.DAT.
    /// </summary>
    public IReadOnlyList<string> JournalNames { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The automap screen's wall pictures.
    /// </summary>
    public AutomapPictures MapPictures { get; init; }

    /// <summary>
    /// The instance origins in interior-part order. Empty until
    /// <see cref="WithBooks"/> carries it; slots beyond the list stand on no origin.
    /// </summary>
    public IReadOnlyList<Vec3> InteriorOrigins { get; init; } = Array.Empty<Vec3>();

    /// <summary>
    /// The level automap for this arrival, the map parts laid to
    /// <see cref="InteriorOrigins"/>, the game's fog rays, with the level's fog and
    /// markers read from the working folder — or <see langword="null"/> with no map file.
    /// </summary>
    public LevelAutomap Automap(WorkingFiles folder)
    {
        LevelMapFile file = MapFile;
        // With no map file there is no automap, and the fog and marker files are not read.
        if (file == null) return null;
        // Slots outside 0..Count-1, negative ones included, get a null origin instead of throwing,
        // so a map part with no matching interior origin still loads.
        var automap = new LevelAutomap(Game.Spoke, file.NewParts(slot =>
            slot >= 0 && slot < InteriorOrigins.Count ? InteriorOrigins[slot] : null), FogRays.Game);
        // Fog and markers fill an automap that already exists, so they are read after it is built;
        // both files are named from Game.Spoke.
        AutomapFiles.ReadFog(automap, folder.MapFile(AutomapFiles.FogName(Game.Spoke)));
        AutomapFiles.ReadMarkers(automap, folder.MapFile(AutomapFiles.MarkerName(Game.Spoke)));
        return automap;
    }

    /// <summary>
    /// The first segment of a level. The default answers <see langword="null"/>
    /// for every level.
    /// </summary>
    public Func<int, LevelSegment> FirstSegment { get; init; } = _ => null;

    /// <summary>
    /// The arrival rebuilt from a re-read snapshot. Null where the walk began from
    /// nothing seeded.
    /// </summary>
    public Func<SaveGame, WalkStart> Reload { get; init; }
}
