/*
 * Serves a party member's saved journal to the journal screen. Setup loads the dialogue scripts,
 * names and fonts once through Load and Names, then returns a factory that, on each call, looks up
 * the member's roster slot and reads that slot's journal file from the working files as they are
 * at that moment. Each JournalSource reports whether an entry exists, returns its paragraphs,
 * where each record's own text is followed by the script line it quotes, and gives the name shown
 * for a key.
 */
using System.Text;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Text;
using QUAVIRA.Content.Records;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Saves;
using QUAVIRA.Content.Scripts;
using QUAVIRA.Content.Text;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>The journal entries saved for one party member, and the talk they quote.</summary>
internal sealed class JournalSource : IJournalSource
{
    /// <summary>
    /// Null when the member has no roster slot or the saved file is under 1540 bytes; every query
    /// then reports no entry and no paragraphs.
    /// </summary>
    private readonly JournalFile? file;
    private readonly IReadOnlyList<DialogueScript> npcs;
    private readonly IReadOnlyList<DialogueScript> guildmasters;
    private readonly IReadOnlyList<string> names;

    private const int GuildKeys = 160, MostParagraphs = 256;

    public JournalSource(JournalFile? file, IReadOnlyList<DialogueScript> npcs,
        IReadOnlyList<DialogueScript> guildmasters, IReadOnlyList<string> names)
    {
        this.file = file;
        this.npcs = npcs;
        this.guildmasters = guildmasters;
        this.names = names;
    }

    public bool Has(int key) => file?.Has(key) ?? false;

    public IReadOnlyList<string> Paragraphs(int key)
    {
        // Keys above 160 pick a guildmaster script by key minus 160, so 170 reads guildmaster
        // script 10; other keys index the NPC scripts, and a key past either list gives no script.
        var script = key > 160 ? guildmasters.ElementAtOrDefault(key - 160)?.Strings : npcs.ElementAtOrDefault(key)?.Strings;
        var paragraphs = new List<string>();
        foreach (var (part, text) in file?.Records(key) ?? [])
        {
            if (text.Length > 0) paragraphs.Add(text);
            // Each record adds a quote paragraph even when there is no script or the part is out
            // of range, as an empty string, so the quotes keep their places.
            paragraphs.Add(script != null && part >= 0 && part < script.Count ? Encoding.Latin1.GetString(script[part]) : "");
            if (paragraphs.Count >= MostParagraphs) break;
        }
        // A record can add two paragraphs, so the count can reach 257 before the break (255, then
        // text and quote); Take trims it back to 256.
        return paragraphs.Take(MostParagraphs).ToList();
    }

    public string Name(int key) => key >= 0 && key < names.Count ? names[key] : "";

    /// The journal of each roster member, the fonts and the index buttons.
    public static JournalSetup Setup(IGameFiles files, Func<WorkingFiles> folder, StringTable strings,
        Func<int, int> rosterSlot)
    {
        var (npcs, guildmasters, names, fonts) = Load(files);
        Func<int, IJournalSource> the = member =>
        {
            // A negative slot means no roster place, so no file is read.
            int slot = rosterSlot(member);
            byte[]? file = slot >= 0 ? folder().Files.File(JournalFile.FileName(slot)) : null;
            return new JournalSource(file is { Length: >= 1540 } ? JournalFile.Parse(file) : null,
                npcs, guildmasters, names);
        };
        // The index buttons' labels are strings 7500 to 7503.
        return new JournalSetup(the, fonts, Enumerable.Range(7500, 4).Select(strings.Text).ToList());
    }

    /// The dialogue scripts the paragraphs quote, the names, and the journal's
    /// two fonts, which are the game's own.
    private static (IReadOnlyList<DialogueScript>, IReadOnlyList<DialogueScript>, IReadOnlyList<string>, JournalFonts?) Load(IGameFiles files)
    {
        FontMetrics? font(string file) => files.Exists(file) ? TextReaders.ReadFont(files.Read(file), file) : null;
        IReadOnlyList<DialogueScript> npcs = read("NPCDATA.PAK", 481, 160, DialoguePak.Npc);
        IReadOnlyList<DialogueScript> guildmasters = read("GMDATA.PAK", 97, 32, DialoguePak.Guildmaster);
        var big = font("D6FNT47.FNT");
        var small = font("D6FNT48.FNT");
        var names = Names(files.Exists("D6NPC.DAT") ? NpcDatabase.Parse(files.Read("D6NPC.DAT")) : null,
            files.Exists("deep6.exe") ? ExeImage.Open(files.Read("deep6.exe")) : null);
        return (npcs, guildmasters, names, big != null && small != null ? new JournalFonts(big, small) : null);

        IReadOnlyList<DialogueScript> read(string file, int slots, int count, Func<IReadOnlyList<byte[]>, int, DialogueScript> script)
        {
            if (!files.Exists(file)) return [];
            // When the pak exists, it is read again for each of the count scripts, and each script
            // is built from the same slot split.
            return [.. Enumerable.Range(0, count).Select(n => script(DialoguePak.Slots(files.Read(file), slots, file), n))];
        }
    }

    /// The roster by number, the guildmasters from the executable.
    public static IReadOnlyList<string> Names(RecordTable<NpcRecord>? npcs, ExeImage? exe)
    {
        var names = new string[193];
        Array.Fill(names, "");
        foreach (var member in npcs?.Records ?? [])
            if (member.Id is > 0 and < 160) names[member.Id] = member.Name;
        for (int i = 0; exe != null && i < 32; i++)
        {
            // Each guildmaster name is a fixed 26-byte field read from the executable, cut at the
            // first zero byte or kept whole if it has none, and stored from 161 on, filling the
            // array's last 32 places.
            var text = exe.Bytes((uint)(0x5ed456 + i * 26), 26);
            int end = text.IndexOf((byte)0);
            names[161 + i] = Encoding.Latin1.GetString(end >= 0 ? text[..end] : text);
        }
        return names;
    }
}
