using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Characters;

/// <summary>A member's traits, class levels and armor load.</summary>
public sealed class CharacterSheet : ITraitQueries
{
    private readonly CreatureTable _table;
    private readonly Party _party;

    /// <summary>The mage role kind.</summary>
    public const int MageRoles = 8;

    /// <summary>The fighter role kind.</summary>
    public const int FighterRoles = 3;

    /// <summary>The other role kind.</summary>
    public const int OtherRoles = 1;

    /// <summary>
    /// Slots 0 to 5 read a member's words. Slot 6 reads the past-records words.
    /// </summary>
    private const int LastTraitSlot = 6;
    private const double LoadScale = 1.33;

    /// <summary>Binds the sheet queries to the creature table and party.</summary>
    public CharacterSheet(CreatureTable table, Party party)
    {
        _table = table;
        _party = party;
    }

    /// <summary>Whether a member in use, or the past-records slot, has a trait, whatever its
    /// death state.</summary>
    public bool HasTrait(int mon, int trait) => mon is >= 0 and <= LastTraitSlot
        && _table[mon].InUse != 0
        && TraitBit(mon, trait);

    /// <summary>Whether a member has a trait and is in a state to use it: in use and alive.</summary>
    public bool TraitUsable(int mon, int trait) => mon is >= 0 and <= LastTraitSlot
        && _table[mon].InUse != 0
        && _table[mon].DeathState == DeathStates.Alive
        && TraitBit(mon, trait);

    private bool TraitBit(int mon, int trait)
    {
        // Thirty-two traits per word. For example, trait 37 is bit 5 of word 1.
        uint word = (uint)(trait >>> 5);
        uint traitWords = (mon < 6 ? _party[mon].TraitWords : _party.WordsPastRecords)[(int)word];
        return (traitWords & (1 << (trait & 31))) != 0;
    }

    /// <summary>A member's level for the given role kind: the fighter kind takes the best of the
    /// fighter roles, the other kind the best of the other roles, the mage kind the mage level
    /// whole and its related roles halved (rounded down); any other kind the best of all
    /// roles.</summary>
    public static int ClassLevel(PartyMember member, int kind)
    {
        switch (kind)
        {
            case FighterRoles:
                // The member's own class level counts only when the class is in the list;
                // otherwise the search starts from 0.
                return Highest(member, FighterClasses.Contains(member.ClassCode) ? member.Level : 0,
                    FighterClasses);
            case OtherRoles:
                return Highest(member, OtherClasses.Contains(member.ClassCode) ? member.Level : 0,
                    OtherClasses);
            case MageRoles:
            {
                // Worked example: a non-mage at level 9 starts from 4. A half role at level 7 adds
                // a candidate of 3, while the mage role level counts whole.
                int level = member.ClassCode == (int)Role.Mage
                    ? member.Level
                    : member.Level / 2;
                level = Higher(level, member.RoleLevels[(int)Role.Mage]);
                foreach (int role in MageHalfRoles)
                {
                    level = Higher(level, member.RoleLevels[role] / 2);
                }

                return level;
            }
            default:
                // Any other kind starts from the member's level whatever the class.
                return Highest(member, member.Level, AllRoles);
        }
    }

    /// <summary>A member's armor load: none while the worn weight is within capacity, tired when
    /// it is within the 133% scale above it, burdened beyond.</summary>
    public static int Encumbrance(PartyMember member)
    {
        // Carrying exactly the capacity is still no load.
        if (member.Capacity >= member.Carried)
        {
            return (int)ArmorLoad.None;
        }

        // Worked example with capacity 100: carrying 120 is tired and carrying 140 is burdened.
        return member.Carried < (double)member.Capacity * LoadScale
            ? (int)ArmorLoad.Tired
            : (int)ArmorLoad.Burdened;
    }

    private static int Highest(PartyMember member, int level, ReadOnlySpan<short> roles)
    {
        foreach (short role in roles)
        {
            level = Higher(level, member.RoleLevels[role]);
        }

        return level;
    }

    private static int Higher(int level, int role) => role > level ? role : level;

    private static ReadOnlySpan<int> MageHalfRoles => new int[] { 0, 4, 6, 7, 10, 9, 12, 13, 14 };
    private static ReadOnlySpan<short> FighterClasses => new short[] { 3, 5, 8, 10, 12 };
    private static ReadOnlySpan<short> OtherClasses => new short[] { 1, 2, 4, 5, 6, 7, 9, 10, 11, 12, 13, 14 };
    private static ReadOnlySpan<short> AllRoles => new short[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 };
}
