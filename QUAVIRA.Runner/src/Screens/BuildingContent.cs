/*
 * Loads everything the building screens speak from in one pass. When the install has GMDATA.PAK,
 * the dialogue scripts and their keyword lexicon come from it; guildmaster rows, names, stock
 * lists, item records and share words are read from the executable image at fixed positions. Every
 * text line is picked by number from the string table. Ball numbers are offset by 8000 and shop
 * numbers by 8500. Load fills the positional members and sets each remaining member through init.
 */
using QUAVIRA.Content;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Screens;

/// <summary>The scripts, names and shop tables the building screens talk from, read once
/// from the game's archive and executable.</summary>
public sealed record BuildingContent
    (IReadOnlyList<DialogueScript> Scripts, IReadOnlyList<string> Names,
     IReadOnlyList<int> TavernGuildmasters, IReadOnlyList<string> TavernBalls)
{
    /// <summary>Each guild's ball lines, one list per guild.</summary>
    public IReadOnlyList<IReadOnlyList<string>> GuildBalls { get; init; } = [];
    /// <summary>
    /// One guildmaster number per town, three entries, read by GuildmasterLine; the other
    /// Guildmasters lists are built the same way.
    /// </summary>
    public IReadOnlyList<int> MageGuildmasters { get; init; } = [];
    public IReadOnlyList<int> SmitGuildmasters { get; init; } = [];
    public IReadOnlyList<int> TempleGuildmasters { get; init; } = [];
    /// <summary>
    /// Item and price pairs, cut at the first record whose item is zero or below, at most 256
    /// pairs.
    /// </summary>
    public IReadOnlyList<(short Being, int Price)> MageStock { get; init; } = [];
    public IReadOnlyList<(short Being, int Price)> SmitStock { get; init; } = [];
    /// <summary>
    /// Each tuple part is one text list that Ball maps from a fixed number list, so a part has as
    /// many lines as its list has numbers.
    /// </summary>
    public (IReadOnlyList<string> MageBall, IReadOnlyList<string> MageList, IReadOnlyList<string> MageEnchant) MageBalls { get; init; }
    public (IReadOnlyList<string> SmitBall, IReadOnlyList<string> SmitList) SmitBalls { get; init; }
    public (IReadOnlyList<string> TempleBall, IReadOnlyList<string> TempleList, IReadOnlyList<string> TempleBless, IReadOnlyList<string> TempleRites) TempleBalls { get; init; }
    /// <summary>
    /// The two name-and-title words and the rite lines come from the shop strings at 8500 onwards,
    /// while the eight ability names come from string-table entries 1100 to 1107 with no base
    /// added.
    /// </summary>
    public (string MageNameTitle, string TempleNameTitle, IReadOnlyList<string> RiteLines, IReadOnlyList<string> Abilities) ShopLines { get; init; }
    public IReadOnlyList<int> PawnGuildmasters { get; init; } = [];
    public IReadOnlyList<int> DojoGuildmasters { get; init; } = [];
    public IReadOnlyList<string> PawnBalls { get; init; } = [];
    public IReadOnlyList<string> DojoBalls { get; init; } = [];
    public IReadOnlyList<(short Bearer, int Price)> PawnStock { get; init; } = [];
    public IReadOnlyList<(short Bearer, int Price)> DojoStock { get; init; } = [];
    public IReadOnlyList<GuildSpecial> GuildSpecials { get; init; } = [];
    public IReadOnlyList<short> ArmourShares { get; init; } = [];
    public IReadOnlyList<int> YardGuildmasters { get; init; } = [];
    public IReadOnlyList<int> HallGuildmasters { get; init; } = [];
    public IReadOnlyList<string> YardBalls { get; init; } = [];
    public IReadOnlyList<string> HallBalls { get; init; } = [];
    public IReadOnlyList<(short Bearer, int Price)> YardStock { get; init; } = [];

    /// <summary>The lexicon the scripts' keywords are laid by; empty when the pak is not
    /// in the install, so no keyword reads.</summary>
    public Lexicon Keywords { get; init; } = Lexicon.Empty;

    /// <summary>
    /// Only the pak read depends on the install: without GMDATA.PAK, Scripts is empty and Keywords
    /// stays Lexicon.Empty, yet everything else still loads.
    /// </summary>
    public static BuildingContent Load(IGameFiles files, ExeImage exe, StringTable strings)
    {
        IReadOnlyList<DialogueScript> scripts = [];
        Lexicon keywords = Lexicon.Empty;
        // The pak is split into 97 slots; slot 0 feeds the lexicon, and DialoguePak.Guildmaster
        // builds each guildmaster's script from the slots.
        if (files.Exists("GMDATA.PAK"))
        {
            // Slot 0 is the lexicon, all by itself
            var slots = QUAVIRA.Content.Scripts.DialoguePak.Slots(files.Read("GMDATA.PAK"), 97, "GMDATA.PAK");
            keywords = QUAVIRA.Content.Scripts.LexiconReader.Read(slots[0], "GMDATA.PAK");
            // Guildmasters 0 to 31, the same count as the names read below.
            scripts = [.. from n in Enumerable.Range(0, 32)
                          select QUAVIRA.Content.Scripts.DialoguePak.Guildmaster(slots, n)];
        }
        // The names block holds 32 fixed 26-byte fields, 832 bytes, read in order.
        ByteReader names = exe.ReaderAt(GuildmasterNames, 32 * NameBytes);
        var tavernNames = new List<string>(32);
        for (int n = 0; n < 32; n ++)
        {
            // Each field is decoded as Latin-1 and cut at its first NUL: ABC followed by 23 zero
            // bytes gives ABC, and a field with no NUL keeps all 26 characters.
            tavernNames.Add(System.Text.Encoding.Latin1.GetString(
                names.ReadBytes(NameBytes)).Split('\0')[0]);
        }
        // Ball numbers 163 to 167, which are string-table entries 8163 to 8167.
        IReadOnlyList<string> tavern = [.. from n in Enumerable.Range(FirstTavernBall, TavernBallCount) select Ball(n)];
        return new BuildingContent(scripts, tavernNames, GuildmasterLine(TavernGuildmaster), tavern)
        {
            Keywords = keywords,
            YardGuildmasters = GuildmasterLine(YardGuildmaster),
            HallGuildmasters = GuildmasterLine(HallGuildmaster),
            YardBalls = [.. from n in YardBallTexts select Ball(n)],
            HallBalls = [.. from n in HallBallTexts select Ball(n)],
            YardStock = FirstStock(exe, YardFirstStock),
            PawnGuildmasters = GuildmasterLine(PawnGuildmaster),
            DojoGuildmasters = GuildmasterLine(DojoGuildmaster),
            PawnBalls = [.. from n in PawnBallTexts select Ball(n)],
            DojoBalls = [.. from n in DojoBallTexts select Ball(n)],
            PawnStock = FirstStock(exe, PawnFirstStock),
            DojoStock = FirstStock(exe, DojoFirstStock),
            GuildSpecials = Specials(exe),
            ArmourShares = Words(exe, BodyPartShares, 16),
            GuildBalls = [.. GuildBallTexts.Select(Lines)],
            MageGuildmasters = GuildmasterLine(MageGuildmaster),
            SmitGuildmasters = GuildmasterLine(SmitGuildmaster),
            TempleGuildmasters = GuildmasterLine(TempleGuildmaster),
            MageStock = FirstStock(exe, MageFirstStock),
            SmitStock = FirstStock(exe, SmitFirstStock),
            MageBalls = (Lines(MageBallTexts), Lines(MageListTexts), Lines(MageEnchantTexts)),
            SmitBalls = (Lines(SmitBallTexts), Lines(SmitListTexts)),
            TempleBalls = (Lines(TempleBallTexts), Lines(TempleListTexts),
                           Lines(TempleBlessTexts), Lines(RitesTexts)),
            // The mage shop's and the temple's name-and-title words, then the rite
            // lines, then the ability names.
            ShopLines = (Text(MageNameTitle), Text(TempleNameTitle),
                         [.. Enumerable.Range(FirstRiteLine, RiteLines).Select(Text)],
                         [.. Enumerable.Range(AbilityStrings, AbilityCount).Select(strings.Text)])
        };

        // One guildmaster per town: a row of 32-bit numbers.
        IReadOnlyList<int> GuildmasterLine(uint at)
        {
            // Declared after the return but called from the initializer above, these local
            // functions capture exe or strings from Load. This one reads Towns times four bytes,
            // 12 here, as three signed 32-bit numbers in order.
            ByteReader reader = exe.ReaderAt(at, Towns * 4);
            return [.. Enumerable.Range(0, Towns).Select(_ => reader.ReadInt32())];
        }

        // A negative number stands for an empty line.
        string Ball(int n) => n >= 0 ? strings.Text(BallStrings + n) : "";

        // Maps position by position, so a repeated number repeats its line and -1 leaves an empty
        // line in place; TempleListTexts gives an empty first and third line.
        IReadOnlyList<string> Lines(IReadOnlyList<int> numbers) => [.. numbers.Select(Ball)];

        // Entry 8500 plus n: MageNameTitle 24 reads entry 8524.
        string Text(int n) => strings.Text(ShopStrings + n);
    }

    /// <summary>
    /// Reads count signed 16-bit words from 2 * count bytes; ArmourShares takes 16 words from 32
    /// bytes.
    /// </summary>
    static List<short> Words(ExeImage exe, uint at, int count)
    {
        ByteReader reader = exe.ReaderAt(at, 2 * count);
        return Enumerable.Range(0, count).Select(_ => reader.ReadInt16()).ToList();
    }

    /// <summary>The guild items' records, up to the first one with no item.</summary>
    static List<GuildSpecial> Specials(ExeImage exe)
    {
        // Sized for all 256 records of 20 bytes, 5120 bytes, though the loop may stop early.
        ByteReader reader = exe.ReaderAt(GuildItems, MostGuildItems * GuildItemBytes);
        var specials = new List<GuildSpecial>();
        for (int n = 0; n < MostGuildItems; n ++)
        {
            // A record is five 32-bit numbers; the fourth is read only to step past it, keeping
            // the third value aligned.
            int item = reader.ReadInt32();
            int first = reader.ReadInt32();
            int second = reader.ReadInt32();
            reader.ReadInt32();
            int third = reader.ReadInt32();
            // The whole record is read before the check, and the record with item zero ends the
            // list without being added; if none is zero, all 256 are kept.
            if (item == 0)
                break;
            specials.Add(new GuildSpecial((short)item, first, second, third));
        }
        return specials;
    }

    /// <summary>A shop's stock: item and price records, up to the first empty item.</summary>
    static List<(short, int)> FirstStock(ExeImage exe, uint at)
    {
        // Each 8-byte entry is a 16-bit item, 16 skipped bits, then a 32-bit price.
        ByteReader reader = exe.ReaderAt(at, MostGuildItems * StockEntryBytes);
        var stock = new List<(short, int)>();
        for (int n = 0; n < MostGuildItems; n ++)
        {
            short item = reader.ReadInt16();
            reader.ReadInt16();
            int price = reader.ReadInt32();
            // Unlike Specials, a negative item ends the list as well as zero.
            if (item <= 0)
                break;
            stock.Add((item, price));
        }
        return stock;
    }

    /// <summary>
    /// The uint constants are positions handed to exe.ReaderAt.
    /// </summary>
    const uint BodyPartShares = 0x5D5040;

    /// <summary>
    /// Each stock list starts 12 bytes after its guildmaster row, just past the three town numbers:
    /// 0x5EE9F8 plus 12 is 0x5EEA04.
    /// </summary>
    const uint PawnGuildmaster = 0x5EE9F8, PawnFirstStock = 0x5EEA04;

    const uint DojoGuildmaster = 0x5EE1EC, DojoFirstStock = 0x5EE1F8;

    const uint GuildItems = 0x5D9FEC;
    /// <summary>
    /// Caps the guild item records and every stock list at 256 entries.
    /// </summary>
    const int MostGuildItems = 256, GuildItemBytes = 20;

    const uint GuildmasterNames = 0x5ED43C;
    /// <summary>
    /// The tavern row's 12 bytes end at 0x5EE1EC, where the dojo row begins.
    /// </summary>
    const uint TavernGuildmaster = 0x5EE1E0, YardGuildmaster = 0x5EFDCC, YardFirstStock = 0x5EFDD8;
    const uint HallGuildmaster = 0x5D93C0;
    const int NameBytes = 26;

    /// <summary>Three towns' guildmasters.</summary>
    const int Towns = 3;

    /// <summary>
    /// Ball numbers are offsets from this string-table entry.
    /// </summary>
    const int BallStrings = 8000;
    const int FirstTavernBall = 163, TavernBallCount = 5;
    const int StockEntryBytes = 8;
    const int ShopStrings = 8500;

    /// <summary>
    /// Order matters here, and duplicates, as in HallBallTexts, give repeated lines.
    /// </summary>
    static readonly IReadOnlyList<int> YardBallTexts = [168, 169, 170, 171, 172, 173, 185, 186, 187, 188];
    static readonly IReadOnlyList<int> HallBallTexts = [43, 44, 45, 46, 47, 48, 39, 40, 41, 42, 47, 35, 37, 38, 47, 36, 37, 38, 47];
    static readonly IReadOnlyList<int> PawnBallTexts = [102, 103, 104, 106, 107, 181, 105, 182, 97, 98, 99, 100, 101];
    static readonly IReadOnlyList<int> DojoBallTexts = [29, 30, 31, 33, 34, 183, 32, 184, 24, 25, 26, 27, 28];

    /// <summary>
    /// Five lists of 19 numbers, one per guild; positions 7 to 10 hold 189 to 192 in every list and
    /// 119 recurs, so those lines are the same text for each guild.
    /// </summary>
    static readonly IReadOnlyList<IReadOnlyList<int>> GuildBallTexts =
    [
        /* Suturer */ [114, 115, 116, 117, 118, 119, 120, 189, 190, 191, 192, 111, 112, 119, 113, 108, 109, 119, 110],
        /* Bower   */ [59, 60, 61, 62, 63, 64, 65, 189, 190, 191, 192, 56, 57, 119, 58, 53, 54, 119, 55],
        /* Wedger  */ [142, 143, 144, 145, 146, 147, 148, 189, 190, 191, 192, 139, 140, 119, 141, 136, 137, 119, 138],
        /* Furber  */ [90, 91, 92, 93, 94, 95, 96, 189, 190, 191, 192, 87, 88, 119, 89, 84, 85, 119, 86],
        /* Whacker */ [17, 18, 19, 20, 21, 22, 23, 189, 190, 191, 192, 14, 15, 119, 16, 11, 12, 119, 13],
    ];

    /// <summary>
    /// The Mage, Smit and Temple ball lists each hold ten numbers.
    /// </summary>
    static readonly IReadOnlyList<int> MageBallTexts = [76, 77, 78, 79, 80, 175, 82, 83, 81, 176];
    static readonly IReadOnlyList<int> MageListTexts = [69, 70, 71, 72, 73, 74, 75];
    static readonly IReadOnlyList<int> MageEnchantTexts = [66, 67, 74, 68];
    static readonly IReadOnlyList<int> SmitBallTexts = [128, 129, 130, 131, 132, 177, 134, 135, 133, 178];
    static readonly IReadOnlyList<int> SmitListTexts = [121, 122, 123, 124, 125, 126, 127];

    static readonly IReadOnlyList<int> TempleBallTexts = [156, 157, 158, 217, 159, 179, 161, 162, 160, 180];
    /// <summary>
    /// -1 marks an empty line; Ball returns an empty string for it without reading the string
    /// table.
    /// </summary>
    static readonly IReadOnlyList<int> TempleListTexts = [-1, 152, -1, 217, 153, 154, 155];
    static readonly IReadOnlyList<int> TempleBlessTexts = [149, 150, 154, 151];

    static readonly IReadOnlyList<int> RitesTexts = [204, 205, 206, 207];

    /// <summary>
    /// Offsets from ShopStrings, read by Text rather than Ball.
    /// </summary>
    const int MageNameTitle = 24;
    const int TempleNameTitle = 88;

    /// <summary>
    /// Six shop strings from 171, entries 8671 to 8676.
    /// </summary>
    const int FirstRiteLine = 171, RiteLines = 6;

    const int AbilityStrings = 1100, AbilityCount = 8;

    /// <summary>
    /// The stock begins 20 bytes after this guildmaster row, not 12, so the eight bytes after the
    /// three town numbers are not read.
    /// </summary>
    const uint MageGuildmaster = 0x5ED9C4, MageFirstStock = 0x5ED9D8;

    const uint SmitGuildmaster = 0x5D97E0, SmitFirstStock = 0x5D97EC;

    /// <summary>
    /// The temple has a guildmaster row but no stock position; its lines come only from the string
    /// table.
    /// </summary>
    const uint TempleGuildmaster = 0x5ED00C;
}
