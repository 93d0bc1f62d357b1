using System.Runtime.InteropServices;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Characters;

/// <summary>
/// The character-creation tables.
/// </summary>
public sealed record CreationTables(
    short[] Heights, short[] Weights, byte[] AbilityRanks, short[] RaceBonus, short[] SexBonus,
    short[] LikenessFirst, short[] LikenessCount, byte[] RoleSkills, double ScaleFactor)
{
    /// <summary>How many likenesses exist for a race and sex.</summary>
    public int Likenesses(int race, int sex) => LikenessCount[race * 2 + sex];

    /// <summary>Whether a role can train a skill.</summary>
    public bool CanTrain(int skill, int role) => RoleSkills[skill * 15 + role] != 0;
}

/// <summary>The eight rolls, sorted highest first, and the raw bonus before the floor.</summary>
public sealed record AbilityRolls(int[] Rolls, int Bonus);

/// <summary>Rolls a new member and grows its body - the sex, race, age, height and weight.</summary>
public sealed class NewMember
{
    /// <summary>Tables.</summary>
    public CreationTables Tables { get; }
    private CharacterTables _tables;
    private Levels _levels;
    private Equipment _equipment;
    private Inventory _inventory;
    private GameRandom _random;

    private const int Abilities = 8;
    private const int MostRolls = Abilities;
    private const int Lucky = 18;
    private const int LuckyBonus = 5;
    private const int StartAlignment = 50;
    private const int StartGold = 200;
    private const int WillpowerRange = 90;

    // Offsets.
    private const int Str = 0, Int = 1, Spi = 2, Dex = 3, Agi = 4, Fort = 5, Will = 6, Pres = 7;
    private const int SkillBase = 100;
    private const int PicksAtStart = 3;
    private const int FirstWords = 3;                  // 0, 1 and 2
    private const int NoTrait = -1;

    /// <summary>Constructs it.</summary>
    public NewMember(CharacterTables tables, CreationTables creation, Levels levels, Equipment equipment,
                     Inventory inventory, GameRandom random)
    {
        _tables = tables;
        Tables = creation;
        _levels = levels;
        _equipment = equipment;
        _inventory = inventory;
        _random = random;
    }

    /// <summary>A fresh member with its unset fields stamped -1.</summary>
    public static PartyMember Blank() => new()
    {
        Sex = -1, Race = -1, ClassCode = -1, Alignment = -1, SecondAlignment = -1,
        Petrified = -1, FatigueLimit = -1, Fatigue = -1, Experience = -1, LevelMark = -1,
        Gold = -1,
        RoleLock = -1, RoleLock2 = -1, ModelPicture = -1, PortraitChoice = -1, BlankMark = 1,
    };

    /// <summary>
    /// Returns the eight rolls sorted highest first, plus the raw bonus. The bonus can later be
    /// spent on raising abilities to the class minimums.
    /// </summary>
    public AbilityRolls Roll()
    {
        var rolls = new int[MostRolls];
        for (var i = 0; i < MostRolls; i++)
            rolls[i] = new Dice(3, 4, 0).Roll(_random);

        // This is an exchange sort into descending order, so the highest roll lands at index 0 and
        // goes to the class's first-ranked ability.
        for (var i = 0; i < MostRolls; i++)
            for (var j = i + 1; j < MostRolls; j++)
                if (rolls[i] < rolls[j])
                    (rolls[i], rolls[j]) = (rolls[j], rolls[i]);

        var bonus = _random.Next(5) + 4;
        // A second lucky roll is tried only after a first one succeeds, so at most two LuckyBonus
        // amounts are added.
        if (_random.Next(20) == Lucky)
        {
            bonus += LuckyBonus;
            if (_random.Next(20) == Lucky)
                bonus += LuckyBonus;
        }
        return new AbilityRolls(rolls, bonus);
    }

    /// <summary>Sorted rolls onto a class' ability ranks, adds racial and sex bonuses,
    /// then spends the bonus raising each ability to the role minimums and at least 1.</summary>
    public int Assign(PartyMember m, AbilityRolls rolls)
    {
        // Class, race and sex must already be set. The -1 values stamped by Blank would index
        // before the start of these tables.
        var @class = m.ClassCode;
        for (var rank = 0; rank < Abilities; rank++)
            m.Abilities[Tables.AbilityRanks[@class * Abilities + rank]] = (short)rolls.Rolls[rank];

        for (var i = 0; i < Abilities; i++)
        {
            m.Abilities[i] += Tables.RaceBonus[m.Race * Abilities + i];
            m.Abilities[i] += Tables.SexBonus[m.Sex * Abilities + i];
        }

        var bonus = rolls.Bonus;
        for (var rank = 0; rank < Abilities; rank++)
        {
            var ability = Tables.AbilityRanks[@class * Abilities + rank];
            int minimum = _tables.RoleMinimums[@class][ability];
            // Minimums below 1 are raised to 1, so every ability ends at least 1 even if race and
            // sex bonuses pushed it lower.
            minimum = minimum < 1 ? 1 : minimum;
            if (m.Abilities[ability] < minimum)
            {
                // The bonus can go negative while abilities are lifted. For example, an ability of
                // 3 with a minimum of 5 and a bonus of 6 becomes 5 and leaves 4.
                bonus -= minimum - m.Abilities[ability];
                m.Abilities[ability] = (short)minimum;
            }
        }
        // A shortfall is not charged back; it is clamped to 0.
        return bonus >= 0 ? bonus : 0;
    }

    /// <summary>Picks the model picture from race and sex; unknown races keep theirs.</summary>
    public static void SetPicture(PartyMember m)
    {
        // Any nonzero sex selects the second picture of a pair. Races 5, 8 and 9 use a single
        // picture for both sexes.
        var female = m.Sex != 0 ? 1 : 0;
        short? picture = m.Race switch
        {
            0 => (short)female,
            1 => (short)(2 + female),
            2 => (short)(4 + female),
            3 => (short)(6 + female),
            4 => (short)(8 + female),
            5 => (short)12,
            6 => (short)(13 + female),
            7 => (short)(10 + female),
            8 => (short)15,
            9 => (short)16,
            _ => null,
        };
        if (picture is { } value) m.ModelPicture = value;
    }

    /// <summary>A raw height is feet times 100 plus inches; carries twelve inches into each foot.</summary>
    public static int Height(int raw)
    {
        // For example, a raw 514 (5 feet, 14 inches) carries to 602 (6 feet, 2 inches).
        var feet = raw / SkillBase;
        var inches = raw % SkillBase;
        while (inches >= 12)
        {
            inches -= 12;
            feet++;
        }
        return feet * SkillBase + inches;
    }

    /// <summary>The body - the age, the height, the weight, the hit points, the fatigue,
    /// the stamina and the capacity - then the ratings, the ramp time and the natural weapons.</summary>
    public void Grow(PartyMember m)
    {
        var ab = m.Abilities;
        // Each term is divided separately with integer division, so abilities below 8 (or below 4
        // for Pres and Agi) add nothing.
        m.Age = 18 + ab[Fort] / 8 + ab[Will] / 8 + ab[Int] / 8 + ab[Spi] / 8 + ab[Pres] / 4
              - ab[Dex] / 8 - ab[Agi] / 4;
        m.Alignment = StartAlignment;
        m.SecondAlignment = StartAlignment;

        var index = m.Race * 2 + m.Sex;
        // The sum is truncated to short before the inches are carried, and again after.
        var height = (short)Height((short)(Tables.Heights[index] + ab[Fort] / 4 + ab[Pres] / 3
                                           + ab[Str] / 4 - ab[Agi] / 4));
        m.BodyWeight = height;
        // This converts the height to total inches and scales by 1024 before ScaleFactor. For
        // example, 602 gives 74 inches, which shifts to 75776.
        m.ModelScale = (int)(((height / SkillBase * 12 + height % SkillBase) << 10) * Tables.ScaleFactor);
        m.BodySize = (short)(Tables.Weights[index] + 2 * ab[Fort] + ab[Str] - 2 * ab[Agi]);

        m.Experience = 0;
        m.NextLevelExperience = _tables.FirstLevel[m.ClassCode];
        m.Level = 1;
        m.LevelMark = 0;
        m.MaxHitPoints = m.HitPoints = (short)_levels.RollHitPoints(m);
        // FatigueLimit reads BodySize, so it must follow the line that sets BodySize. Stamina
        // reads FatigueLimit, so it must follow this line.
        m.FatigueLimit = (short)(ab[Str] + ab[Agi] + 2 * ab[Fort] + 2 * ab[Will] + SkillBase - m.BodySize / 10);
        m.Stamina = (2 * ab[Str] + 5 * ab[Agi] + 500 + ab[Fort] + ab[Will] + m.FatigueLimit - m.BodySize) / 10;
        // For example, Str 15 and BodySize 160 give 15 * 1600 / 32 = 750, which doubles to 1500.
        m.Capacity = (short)(2 * (ab[Str] * m.BodySize * 10 / 32));
        m.Petrified = 0;
        m.Carried = 0;
        m.Fatigue = 0;

        Equipment.SetRatings(m);
        // These three zeros are written after SetRatings, so they replace whatever SetRatings put
        // in those fields.
        m.ArmorClass = 0;
        m.ArmorClassFine = 0;
        m.ShieldRating = 0;
        Levels.SetRampTime(m);
        _equipment.MakeNaturalWeapons(m);
    }

    /// <summary>Clears the spells known past the first word, the mana, the maximum mana
    /// and the skill points.</summary>
    public static void ClearSpellsAndSkills(PartyMember m)
    {
        // Word 0 of SpellsKnown is kept, and only words 1 onward are cleared.
        Array.Clear(m.SpellsKnown, 1, m.SpellsKnown.Length - 1);
        for (var school = 0; school < MemberStatusWords.ManaCount; school++)
            m.Mana[school] = 0;
        Array.Clear(m.MaxMana);
        Array.Clear(m.SkillPoints);
    }

    /// <summary>Flags for the spell schools a role starts with; null for roles with none.</summary>
    public static int[]? SpellSchools(int role) => role switch
    {
        1 => new[] { 0, 1, 0, 0, 1, 0 },
        2 => new[] { 1, 0, 0, 1, 0, 0 },
        11 => new[] { 0, 0, 1, 0, 0, 1 },
        _ => null,
    };

    /// <summary>Starts the role's spell schools and skills and returns the picks left.</summary>
    public int StartSkills(PartyMember m)
    {
        void Start(int skill, int points) => m.SkillPoints[skill] = (short)points;
        var ab = m.Abilities;

        // The three caster roles begin from 3 minus the StartSchools result. Every other role
        // begins with all three picks.
        var spent = m.ClassCode switch
        {
            1 => 3 - _levels.StartSchools(m, 1, 4, 1, 2, 6),
            2 => 3 - _levels.StartSchools(m, 0, 3, 2, 2, 6),
            11 => 3 - _levels.StartSchools(m, 2, 5, 1, 2, 6),
            _ => PicksAtStart,
        };

        // The same three caster roles also start skill 11, which costs one pick.
        if (m.ClassCode is 1 or 2 or 11)
        {
            Start(11, ab[Will] + SkillBase + ab[Spi]);
            spent--;
        }

        // Roles not listed here start no extra skill and keep their picks.
        switch (m.ClassCode)
        {
            case 6:
                Start(1, ab[Dex] + SkillBase + 2 * ab[Agi] + ab[Will]);
                spent--;
                break;
            case 4:
                Start(6, 2 * ab[Dex] + SkillBase + ab[Agi] + ab[Will]);
                Start(20, ab[Int] + SkillBase + ab[Spi] + ab[Will]);
                spent -= 2;
                break;
            case 3:
            case 5:
                Start(21, 2 * ab[Dex] + SkillBase + ab[Agi] + ab[Int]);
                Start(22, 2 * ab[Dex] + SkillBase + ab[Agi] + ab[Pres]);
                spent -= 2;
                break;
            case 8:
                Start(2, 2 * ab[Str] + SkillBase + ab[Dex] + ab[Agi]);
                Start(21, 2 * ab[Dex] + SkillBase + ab[Agi] + ab[Int]);
                spent -= 2;
                break;
            case 9:
            case 10:
            case 12:
            case 13:
                Start(10, ab[Dex] + SkillBase + 2 * ab[Agi] + ab[Will]);
                spent--;
                break;
        }
        return spent;
    }

    /// <summary>Clear the traits, give the clan trait, roll the willpower, stamp the resistances,
    /// reset the gold and the known words and remember the home town.</summary>
    public void Finish(PartyMember m, int town)
    {
        // Clearing first leaves the clan trait, when there is one, as the only trait.
        Array.Clear(m.TraitWords);

        var trait = Levels.ClanTrait(m);
        if (trait != NoTrait) PartyTraits.Give(m, trait);

        m.Willpower = (short)_random.Next(WillpowerRange);
        _levels.SetClanResistances(m);
        // The live resistances start as a copy of the base values that SetClanResistances just
        // set.
        Array.Copy(m.BaseResistances, m.Resistances, m.Resistances.Length);
        m.Gold = 0;
        m.Dword2768 = 0;
        m.Words.Clear();
        // A new member knows words 0, 1 and 2.
        for (short i = 0; i < FirstWords; i++) m.Words.Add(i);
        m.HomeTown = town;
    }

    /// <summary>Gives the starting gold, clears both locks and stores the roster slot.</summary>
    public void Complete(PartyMember m, int slot)
    {
        // Finish zeroes Gold, so Complete should run after Finish or the starting gold is wiped.
        _inventory.GiveGold(m, -1, StartGold);
        m.RoleLock = 0;
        m.RoleLock2 = 0;
        m.RosterSlot = slot;
    }
}
