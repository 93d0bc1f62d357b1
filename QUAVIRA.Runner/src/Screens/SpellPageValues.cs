/*
 * Fills the spell page's text and picture tables for one party member from their mana per school.
 * AddSheet runs Add and then AddOpen on the same open school. Add greys out the schools the member
 * can't use, then draws either one opened school with its mana bar or a closed cover with a mana
 * ball per school. AddOpen writes the mana and spell-level texts only when a school is open.
 */
using System.Collections.Generic;

using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Runner.Screens;

static class SpellPageValues
{
    const int LevelSpells = 2807, ManaWord = 2808;
    
    public static void AddSheet(PartyMember m, SpellBook book, StringTable s, Dictionary<string, string> texts,
        Dictionary<string, IReadOnlyList<Walk.PanelPicture>> pictures)
    {
        Add(m, book.School, school => m.MaxMana[school] > 0, pictures);
        AddOpen(m, book.School, System.Linq.Enumerable.Select(book.Known(), k => k.Element), s, texts);
    }

    public static void AddOpen(PartyMember m, int open, IEnumerable<int> levels,
        StringTable s, Dictionary<string, string> texts)
    {
        if (open < 0)
            return;
        texts["spell.mana.word"] = s.Text(ManaWord);
        texts["spell.mana"] = CFormat.Sprintf("%d/%d", m.Mana[open], m.MaxMana[open]);
        // Distinct writes each level key once, and the shown number is one-based, so level 0 reads
        // as 1.
        foreach (int level in System.Linq.Enumerable.Distinct(levels))
            texts["spell.level." + level.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
                CFormat.Sprintf(s.Text(LevelSpells), level + 1);
    }
    
    public static void Add(PartyMember m, int open, System.Func<int, bool> offered,
        Dictionary<string, IReadOnlyList<Walk.PanelPicture>> pictures)
    {
        // Each school that offered rejects sets one bit: with schools 0 and 2 rejected, bits is 1
        // | 4 = 5.
        int bits = 0;
        for (int school = 0; school < 6; school++)
            if (!offered(school))
                bits |= 1 << school;
        pictures["spell.grey"] = new[] { new Walk.PanelPicture("grey", bits) };
        if (open >= 0)
        {
            pictures["spell.head"] = new[] { new Walk.PanelPicture("head", open) };
            OpenSchool(m, open, pictures);
        }
        else
        {
            pictures["spell.cover"] = new[] { new Walk.PanelPicture("cover", 0) };
            for (int school = 0; school < 6; school++)
            {
                if (m.MaxMana[school] <= 0)
                    continue;
                // Mana is scaled to 0..30 and clamped, and a small but non-zero amount still shows
                // as 1. For example, 1 of 100 gives 30/100 = 0, which is raised to 1, so the
                // picture index is 4. Empty or negative mana adds no ball.
                int unit = m.Mana[school] * 30 / m.MaxMana[school];
                unit = unit > 30 ? 30 : unit > 0 ? unit : m.Mana[school] > 0 ? 1 : 0;
                if (unit > 0)
                    pictures["spell.ball." + school] = new[] { new Walk.PanelPicture("ball" + school, unit + 3) };
            }
        }
    }
    
    static void OpenSchool(PartyMember m, int open, Dictionary<string, IReadOnlyList<Walk.PanelPicture>> pictures)
    {
        pictures["spell.lit." + open.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
            new[] { new Walk.PanelPicture("lit" + open.ToString(System.Globalization.CultureInfo.InvariantCulture), 0) };
        if (m.MaxMana[open] <= 0)
            return;
        // This uses the same scaling as the balls, but to 33 units with an offset of 2: 50 of 100
        // gives 16, so the index is 18.
        int unit2 = m.Mana[open] * 33 / m.MaxMana[open];
        unit2 = unit2 > 33 ? 33 : unit2 > 0 ? unit2 : m.Mana[open] > 0 ? 1 : 0;
        if (unit2 > 0)
            pictures["spell.mana"] = new[] { new Walk.PanelPicture("mana" + open.ToString(System.Globalization.CultureInfo.InvariantCulture), unit2 + 2) };
    }
}
