/*
 * Fills the text and image dictionaries that the journal pages draw from, under keys such as
 * journal.index.2. Add writes the character page only on the first index tab with no entry open,
 * then the index rows, the lit row's highlight bar, the more label, and, once an entry is open,
 * its title, lines and page number. The character page and its role lines go through the private
 * Add and RoleLevel, and every number goes through N in the invariant culture.
 */
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Text;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Screens;

/// <summary>What each frame of the pages holds.</summary>
internal static class JournalValues
{
    private const int PageNumber = 7600, More = 7611, BarWidth = 129, BarHeight = 15, TextTop = 194, RowStep = 6;
    private const ushort BarColour = 0x31A5;

    /// The meaning the cached resource numbers don't already hold: the character
    /// page's contents, the index's rows, and the reading book's title, lines
    /// and page number.
    public static void Add(JournalBook book, PartyMember m, PartyMember saved, StringTable s,
        Dictionary<string, string> texts, Dictionary<string, TextureImage> images)
    {
        if (book.IndexType == 0 && book.Entry == -1) Add(m, saved, s, texts);
        for (int i = 0; i < book.IndexRows.Count; i++) texts[$"journal.index.{N(i)}"] = book.IndexRows[i].Item2;
        if (book.LitRow >= 0) images[$"journal.bar.{N(book.LitRow)}"] = Bar();
        if (book.More) texts["journal.more"] = s.Text(More);
        if (book.Entry == -1) return;
        texts["journal.title"] = book.TitleOf();
        // A line's row number comes from its height: text starts at 194 with six-pixel rows, so a
        // line at Y 206 lands in row 2, as journal.text.2 or journal.head.2.
        foreach (var line in book.Lines) texts[$"journal.{(line.Heading ? "head" : "text")}.{N((line.Y - TextTop) / RowStep)}"] = line.Text;
        // Pages count from zero, so page 0 is shown as 1.
        texts["journal.page"] = CFormat.Sprintf(s.Text(PageNumber), book.Page + 1);
    }

    private static TextureImage Bar()
    {
        var pixels = new byte[BarWidth * BarHeight * 4];
        // Every pixel gets the same colour at full alpha, so the bar is a solid opaque block of
        // 129 by 15.
        for (int i = 0; i < pixels.Length; i += 4) Rgb565.Write(BarColour, 0xff, pixels, i);
        return new TextureImage(BarWidth, BarHeight, pixels);
    }

    private const int Journal = 7600, Index = 7500, Ordinals = 1900, Roles = 1400, Guilds = 1000;
    private const int OrdinalLevel = 1, HighLevel = 2, FirstLevel = 3, Experience = 4,
        NextLevel = 5, Attained = 6, StillNeeded = 7, Needed = 8, GuildLevel = 10;
    private const int IndexEntries = 3, OtherRoles = 2, OrdinalsUpTo = 10;

    /// The character page reads the saved file, not the live one, for the name,
    /// roles and guilds.
    private static void Add(PartyMember m, PartyMember saved, StringTable s, Dictionary<string, string> texts)
    {
        texts["journal.name"] = saved.NameText;
        texts["journal.role.0"] = RoleLevel(saved.Level, saved.ClassCode, s);
        // The two other roles with the highest levels above zero, highest first; on equal levels
        // the lower role number comes first.
        var roles = Enumerable.Range(0, saved.RoleLevels.Length).Where(r => saved.RoleLevels[r] > 0)
            .OrderByDescending(r => saved.RoleLevels[r]).Take(OtherRoles);
        int row = 1;
        foreach (var role in roles) texts[$"journal.role.{N(row++)}"] = RoleLevel(saved.RoleLevels[role], role, s);
        texts["journal.exp.label"] = s.Text(Journal + Experience);
        texts["journal.next.label"] = s.Text(Journal + NextLevel);
        // Experience comes from the live member, not the saved one. With 900 of 1000 the needed
        // row shows 100; at or past 1000 it switches to the still-needed label and puts the
        // attained text under its own key.
        int needed = m.NextLevelExperience - m.Experience;
        texts["journal.needed.label"] = s.Text(Journal + (needed > 0 ? Needed : StillNeeded));
        texts["journal.exp"] = N(m.Experience);
        texts["journal.next"] = N(m.NextLevelExperience);
        texts[needed > 0 ? "journal.needed" : "journal.attained"] = needed > 0 ? N(needed) : s.Text(Journal + Attained);
        row = 0;
        // Only guilds with a rank are listed, packed into rows from 0 without gaps.
        for (int g = 0; g < 5; g++) if (saved.GuildRanks[g] > 0)
        {
            texts[$"journal.guild.{N(row)}.label"] = s.Text(Guilds + g);
            texts[$"journal.guild.{N(row++)}"] = CFormat.Sprintf(s.Text(Journal + GuildLevel), (int)saved.GuildRanks[g]);
        }
    }

    /// One format for no level, one with the ordinal's word below the tenth
    /// level, and one with the figure from the tenth on.
    private static string RoleLevel(int level, int role, StringTable s) =>
        level <= 0 ? CFormat.Sprintf(s.Text(Journal + FirstLevel), s.Text(Roles + role)) :
        level < OrdinalsUpTo ? CFormat.Sprintf(s.Text(Journal + OrdinalLevel), s.Text(Ordinals + level), s.Text(Roles + role)) :
        CFormat.Sprintf(s.Text(Journal + HighLevel), level, s.Text(Roles + role));

    private static string N(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
