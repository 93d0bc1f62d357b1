using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>The level rules as creation and a rise reach them: the hit-point roll, the
/// experience each level needs, the spell schools a mage starts, and the spells known.</summary>
public class LevelsRulesTests
{
    private const int Mage = 1;

    // Class 1: a first level at 1000 and 500 more for each later one, the hit die 1 and 7 on top.
    private static CharacterTables Tables() => new(
        FirstLevel: [2000, 1000, 0], LevelStep: [900, 500, 0], TopLevel: [0, 0, 0],
        HitDie: [10, 1, 4], HitBonus: [0, 7, 0],
        ClanResistances: [new short[16]], RoleMinimums: [new byte[8], new byte[8], new byte[8]],
        SchoolAbilities: [2, 1, 2, 2, 1, 2], TraitPrices: new int[66]);

    // Spell 5 is school 1 level 1 slot 1, spell 6 the same word's slot 2, spell 9 school 4 level 1.
    private static readonly SpellPlace[] Spells =
        [new(5, 1, 1, 1, 10), new(6, 1, 1, 2, 10), new(9, 4, 1, 1, 10)];

    private static Levels LevelsOf(ILevelSeams seams) =>
        new(Tables(), Spells, SpellIndex.Of(Spells), new CreatureTable(), new GameRandom(7), seams);

    private static Equipment Equipment()
    {
        var kinds = Enumerable.Range(0, 5).Select(_ => new ItemKind()).ToArray();
        return new Equipment(new ItemMaker(kinds, d => d.Count * d.Sides + d.Bonus), [], Spells, null!, null!);
    }

    private static NewMember Creation(Levels levels)
    {
        var creation = new CreationTables(new short[20], new short[20], new byte[120], new short[80],
            new short[16], new short[20], new short[20], new byte[33 * 15], 1.0);
        return new NewMember(Tables(), creation, levels, Equipment(), null!, new GameRandom(7));
    }

    [Fact]
    public void GrowRollsTheClassHitDieAndSetsTheFirstLevelsExperience()
    {
        var m = new PartyMember { ClassCode = Mage };

        Creation(LevelsOf(new Rising(0))).Grow(m);

        // The one-sided die throws 1, and the class adds 7.
        Assert.Equal(8, m.MaxHitPoints);
        Assert.Equal(8, m.HitPoints);
        Assert.Equal(1000, m.NextLevelExperience);
    }

    [Fact]
    public void ARiseStopsAtEachStepAndSendsTheHitPointsItRolled()
    {
        var m = new PartyMember { ClassCode = Mage, Level = 1, MaxHitPoints = 8 };
        ItemUse.LearnSpell(m, Spells, 5);
        m.MaxMana[1] = 20;
        // School 1's skill, Suncraft, at level 1.
        m.SkillPoints[(int)Skill.Suncraft] = 100;
        var rising = new Rising(1);
        var rise = new LevelUp(LevelsOf(rising), Equipment(), new GameRandom(3), rising, rising, new QUAVIRA.Core.Sound.SoundCues());

        var stops = rise.Steps(m, 2).ToList();

        Assert.Equal([LevelUpPause.Level, LevelUpPause.HitPoints, LevelUpPause.Abilities, LevelUpPause.Skills,
            LevelUpPause.Spells], stops);
        Assert.Equal(2, m.Level);
        Assert.Equal(1500, m.NextLevelExperience);
        // With the status flag up the gain goes out through the seams, not onto the record.
        Assert.Equal([(2, 8)], rising.Sent);
        Assert.Equal([8], rising.Told);
        Assert.Equal(8, m.MaxHitPoints);
        // School 1 still has spell 6 to learn at level 1; school 4 has no mana.
        Assert.Equal([0, 1, 0, 0, 0, 0], rising.Gains);
        Assert.True(rising.Ended);
    }

    [Theory]
    [InlineData(9, 0)]
    [InlineData(6, 1)]
    public void AMageStartsTheSkillOfEachSchoolSheLearnedIn(int second, int picksLeft)
    {
        var m = new PartyMember { ClassCode = Mage };
        m.Abilities[1] = 10;
        m.Abilities[2] = 12;
        m.Abilities[6] = 14;
        foreach (int spell in new[] { 5, second })
        {
            ItemUse.LearnSpell(m, Spells, spell);
            m.MaxMana[Spells.First(s => s.Id == spell).School] = 20;
        }

        int left = Creation(LevelsOf(new Rising(0))).StartSkills(m);

        Assert.Equal(picksLeft, left);
        // Intelligence, 100, Spirituality and Will for school 1's skill; school 4's only when taken.
        Assert.Equal(136, m.SkillPoints[(int)Skill.Suncraft]);
        Assert.Equal(picksLeft == 0 ? 136 : 0, m.SkillPoints[(int)Skill.Stonecraft]);
    }

    [Fact]
    public void ASpellLearnedFromABookIsKnownUntilForgotten()
    {
        var m = new PartyMember();
        var levels = LevelsOf(new Rising(0));
        ItemUse.LearnSpell(m, Spells, 5);
        ItemUse.LearnSpell(m, Spells, 6);

        levels.Forget(m, 5);

        Assert.False(levels.Knows(m, 5));
        Assert.True(levels.Knows(m, 6));
        Assert.False(levels.Knows(m, 9));
    }

    /// <summary>The sheet's rising, as far as a rise reaches it.</summary>
    private sealed class Rising(int statusFlag) : ILevelSeams, ILevelUpSeams
    {
        public List<(int Member, int Gain)> Sent { get; } = [];
        public List<int> Told { get; } = [];
        public int[] Gains { get; private set; } = [];
        public bool Ended { get; private set; }
        public int StatusFlag => statusFlag;
        public void SendHitPoints(int member, int gain) => Sent.Add((member, gain));
        public void HitPointsLine(int gain) => Told.Add(gain);
        public void LeaveShape(PartyMember member, int form) { }
        public void TakeShape(PartyMember member, int form) { }
        public void Begin() { }
        public void ShowLevel(PartyMember member, int level) { }
        public void ShowHitPoints(PartyMember member) { }
        public void ChooseAbilities(PartyMember member, int points) { }
        public void ChooseSkills(PartyMember member, int picks) { }
        public void ChooseSpells(PartyMember member, int[] gains) => Gains = gains;
        public void Finish() { }
        public void End() => Ended = true;
        public void CopyToCreature(int member) { }
    }
}
