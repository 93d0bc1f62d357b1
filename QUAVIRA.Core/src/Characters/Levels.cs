using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Characters;

/// <summary>
/// What a member's level and role decide: the experience the next level needs, the hit points a
/// level rolls, the spell schools and the spells known, the traits a race and a role carry, the
/// resistances of the race, the ramp time and the skill points a skill level needs.
/// </summary>
public sealed class Levels
{
    private const int NoTrait = -1;
    private const int Abilities = 8;
    private const int Schools = 6;
    private const int SpellLevels = 7;
    private const int FirstSchoolSkill = (int)Skill.Spiritcraft;
    private const int SkillBase = 100;
    private const int FirstLevelPoints = 100;
    private const int LeastHitPoints = 1;

    // Abilities.
    private const int Dex = 3, Agi = 4;

    // The ramp time: the slowest wait, and what each point of Dexterity and Agility takes off it.
    private const int SlowestRamp = 3000;
    private const int RampPerPoint = 25;

    /// <summary>
    /// The trait each race is born with (ClanTrait), by race 0 to 9. The game's own table is not
    /// in this code; these follow the races' bodies as the costume rules and the pictures draw
    /// them: race 7, bearded in both sexes, sees in the dark, and races 8 and 9, drawn alike for
    /// both sexes, fly and are scaled.
    /// </summary>
    private static ReadOnlySpan<sbyte> ClanTraits =>
    [
        NoTrait, NoTrait, NoTrait, NoTrait, NoTrait, NoTrait, NoTrait,
        (sbyte)Trait.NightVision, (sbyte)Trait.FaeryWings, (sbyte)Trait.Snakeskin,
    ];

    /// <summary>
    /// The trait each role brings (RoleTrait), by role 0 to 14. The four first roles bring none;
    /// the game's own table is not in this code, so each later role brings the first trait that
    /// the guilds' training files for that role only (<see cref="Training.Offer"/>).
    /// </summary>
    private static ReadOnlySpan<sbyte> RoleTraits =>
    [
        NoTrait, NoTrait, NoTrait, NoTrait,
        (sbyte)Trait.Fletchery, (sbyte)Trait.IronLung, (sbyte)Trait.TigerStrike, (sbyte)Trait.Crusade,
        (sbyte)Trait.StunningBlow, (sbyte)Trait.LethalFist, (sbyte)Trait.Backstab, NoTrait,
        (sbyte)Trait.CloakOfNight, (sbyte)Trait.Enlightenment, (sbyte)Trait.Crusade,
    ];

    private readonly CharacterTables tables;
    private readonly IReadOnlyList<SpellPlace> spells;
    private readonly SpellIndex index;
    private readonly CreatureTable creatures;
    private readonly GameRandom random;
    private readonly ILevelSeams seams;

    public Levels(CharacterTables tables, IReadOnlyList<SpellPlace> spells, SpellIndex index,
        CreatureTable creatures, GameRandom random, ILevelSeams seams)
    {
        this.tables = tables;
        this.spells = spells;
        this.index = index;
        this.creatures = creatures;
        this.random = random;
        this.seams = seams;
    }

    /// <summary>The trait the member's race is born with, or -1 for none.</summary>
    public static int ClanTrait(PartyMember m) => m.Race is >= 0 and < 10 ? ClanTraits[m.Race] : NoTrait;

    /// <summary>The trait the member's role brings, or -1 for none.</summary>
    public static int RoleTrait(PartyMember m) =>
        m.ClassCode is >= 0 and < PartyMember.RoleCount ? RoleTraits[m.ClassCode] : NoTrait;

    /// <summary>Takes a trait from the member: the bit that <see cref="Composition.PartyTraits.Give"/> sets is cleared.</summary>
    public static void TakeTrait(PartyMember m, int trait) => m.TraitWords[trait >>> 5] &= ~(1u << (trait & 31));

    /// <summary>
    /// The skill points a skill level needs, counted from none: 100 for level 1, then half as much
    /// again for each level, truncated, so 250 for level 2 and 475 for level 3. It is the threshold
    /// <see cref="PartyMember.BaseSkillLevel"/> reads the points against; level 0 or less needs 0.
    /// </summary>
    public static int PointsForLevel(int level)
    {
        int points = 0;
        int needed = FirstLevelPoints;
        for (int reached = 0; reached < level; reached++)
        {
            points += needed;
            needed = needed * 3 / 2;
        }
        return points;
    }

    /// <summary>
    /// The member's ramp time, the wait between two deeds: 3000 less 25 for each point of
    /// Dexterity and Agility, so 10 and 10 give 2500.
    /// </summary>
    public static void SetRampTime(PartyMember m) =>
        m.RampTime = SlowestRamp - RampPerPoint * (m.Abilities[Dex] + m.Abilities[Agi]);

    /// <summary>One level's hit points for the member's class: its die plus its bonus, at least 1.</summary>
    public int RollHitPoints(PartyMember m)
    {
        int rolled = new Dice(1, tables.HitDie[m.ClassCode], tables.HitBonus[m.ClassCode]).Roll(random);
        return rolled < LeastHitPoints ? LeastHitPoints : rolled;
    }

    /// <summary>
    /// Rolls a rising level's hit points and gives them: sent on while the status flag is up (the
    /// sheet's rising raises the record and the member's creature itself), raised here on the
    /// record's maximum and the creature's maximum and current otherwise. Returns the gain.
    /// </summary>
    public int GainHitPoints(PartyMember m, int member)
    {
        int gain = RollHitPoints(m);
        if (seams.StatusFlag != 0)
        {
            seams.SendHitPoints(member, gain);
            return gain;
        }
        m.MaxHitPoints += (short)gain;
        creatures[member].MaxHitPoints += (short)gain;
        creatures[member].HitPoints += (short)gain;
        return gain;
    }

    /// <summary>
    /// The member now stands at <see cref="PartyMember.Level"/>: the experience the next level
    /// needs is set from the class's table, and the ramp time again. A level reached by rising
    /// (not settled) also adds the school's ability score to the maximum mana of each school the
    /// member has mana in; a settled one, such as a new role starting again at level one, does not.
    /// </summary>
    public void ReachedLevel(PartyMember m, bool settled)
    {
        m.NextLevelExperience = NextLevel(m.ClassCode, m.Level);
        SetRampTime(m);
        if (settled) return;
        for (int school = 0; school < Schools; school++)
        {
            int ability = tables.SchoolAbilities[school];
            // An entry outside the eight abilities grows nothing.
            if (m.MaxMana[school] > 0 && ability is >= 0 and < Abilities)
                m.MaxMana[school] += m.Abilities[ability];
        }
    }

    /// <summary>
    /// The experience that takes a member of the class past the level: FirstLevel past level 1,
    /// and LevelStep more for each level after. Past the top level there is no further level, and
    /// the figure is 0.
    /// </summary>
    private int NextLevel(int @class, int level)
    {
        int top = tables.TopLevel[@class];
        if (top > 0 && level >= top) return 0;
        return tables.FirstLevel[@class] + (level > 1 ? level - 1 : 0) * tables.LevelStep[@class];
    }

    /// <summary>Stamps the member's base resistances with the race's.</summary>
    public void SetClanResistances(PartyMember m) =>
        Array.Copy(tables.ClanResistances[m.Race], m.BaseResistances, m.BaseResistances.Length);

    /// <summary>
    /// Starts the spell skill of each of the two schools the member has mana in (school s trains
    /// skill 12 + s), at the score of the first ability plus 100 plus the other two, and returns
    /// how many were started. A school left without a spell starts no skill.
    /// </summary>
    public int StartSchools(PartyMember m, int first, int second, int ability, int plus, int andPlus)
    {
        int started = 0;
        foreach (int school in (ReadOnlySpan<int>)[first, second])
        {
            if (m.MaxMana[school] <= 0) continue;
            m.SkillPoints[FirstSchoolSkill + school] =
                (short)(m.Abilities[ability] + SkillBase + m.Abilities[plus] + m.Abilities[andPlus]);
            started++;
        }
        return started;
    }

    /// <summary>
    /// The highest spell level the member reaches in a school: half the school's skill level,
    /// rounded up, and at most 7. Skill level 1 gives level 1 spells and skill level 5 gives
    /// level 3; a school without the skill gives 0.
    /// </summary>
    public int SpellLevel(PartyMember m, int school)
    {
        int level = (m.SkillLevel((Skill)(FirstSchoolSkill + school)) + 1) / 2;
        return level > SpellLevels ? SpellLevels : level;
    }

    /// <summary>
    /// The spell levels a rising member may learn in, per school: the school's
    /// <see cref="SpellLevel"/> where one of its spells up to that level is still unknown, 0 where
    /// the member knows them all or has no mana in the school.
    /// </summary>
    public int[] SpellGains(PartyMember m)
    {
        var gains = new int[Schools];
        for (int school = 0; school < Schools; school++)
        {
            if (m.MaxMana[school] <= 0) continue;
            int reach = SpellLevel(m, school);
            for (int level = 1; level <= reach && gains[school] == 0; level++)
            {
                uint known = m.SpellsKnown[school * SpellLevels + level];
                for (int bit = 0; bit < 32; bit++)
                {
                    if (index.Words[(school * SpellLevels + level - 1) * 32 + bit] != -1 && (known & (1u << bit)) == 0)
                    {
                        gains[school] = reach;
                        break;
                    }
                }
            }
        }
        return gains;
    }

    /// <summary>
    /// Grades the roles marked offered (1) against their ability minimums: each role's eight
    /// shortfalls are what the member lacks of each minimum, and a role with any shortfall is
    /// graded short (2).
    /// </summary>
    public void QualifyRoles(PartyMember m, int[] roles, int[][] shortfalls)
    {
        for (int role = 0; role < roles.Length; role++)
        {
            if (roles[role] != Training.Offered) continue;
            for (int ability = 0; ability < Abilities; ability++)
            {
                int lack = tables.RoleMinimums[role][ability] - m.Abilities[ability];
                shortfalls[role][ability] = lack > 0 ? lack : 0;
                if (lack > 0) roles[role] = Training.Short;
            }
        }
    }

    /// <summary>Whether the member knows the spell with this id; an id not in the table is never known.</summary>
    public bool Knows(PartyMember m, int spell) =>
        Place(spell) is { } place && (m.SpellsKnown[place.School * SpellLevels + place.Level] & (1u << (place.Slot - 1))) != 0;

    /// <summary>Clears the spell's bit in the member's known spells; an id not in the table changes nothing.</summary>
    public void Forget(PartyMember m, int spell)
    {
        if (Place(spell) is { } place)
            m.SpellsKnown[place.School * SpellLevels + place.Level] &= ~(1u << (place.Slot - 1));
    }

    private SpellPlace? Place(int id)
    {
        foreach (SpellPlace place in spells)
            if (place.Id == id) return place;
        return null;
    }
}
