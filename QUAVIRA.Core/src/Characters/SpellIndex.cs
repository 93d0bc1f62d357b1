using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Characters;

/// <summary>
/// The spell rows by the bit that marks them known. A member's known spells take one word per
/// school and level (<see cref="PartyMember.SpellsKnown"/>, see <see cref="ItemUse.LearnSpell(PartyMember, IReadOnlyList{SpellPlace}, int)"/>),
/// and slot s is bit s - 1 of its word; this index turns a school, a level and a bit back into
/// the row of the spell table that holds that spell.
/// </summary>
public sealed class SpellIndex
{
    private const int Schools = 6;
    private const int LevelsPerSchool = 7;
    private const int SlotsPerLevel = 32;
    private const short NoSpell = -1;

    private SpellIndex(short[] words) => Words = words;

    /// <summary>
    /// The row of each spell, at (school · 7 + level - 1) · 32 + slot - 1; -1 where no spell
    /// sits. For example, school 2, level 3, slot 4 is entry (14 + 2) · 32 + 3 = 515.
    /// </summary>
    public short[] Words { get; }

    /// <summary>Indexes a spell table by the places its rows name.</summary>
    public static SpellIndex Of(IReadOnlyList<SpellPlace> spells)
    {
        var words = new short[Schools * LevelsPerSchool * SlotsPerLevel];
        Array.Fill(words, NoSpell);
        for (int row = 0; row < spells.Count; row++)
        {
            SpellPlace spell = spells[row];
            // Places outside the known-spell words can never be marked known, so they are left
            // out. Where two rows name one place, the later row is kept.
            if (spell.School is < 0 or >= Schools || spell.Level is < 1 or > LevelsPerSchool
                || spell.Slot is < 1 or > SlotsPerLevel)
                continue;
            words[(spell.School * LevelsPerSchool + spell.Level - 1) * SlotsPerLevel + spell.Slot - 1] = (short)row;
        }
        return new SpellIndex(words);
    }
}
