using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Items;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>The guilds' training as it reads the level rules: a skill level's points and the
/// roles a member is short of.</summary>
public class PartyTrainingTests
{
    private static Training TrainingOf(PartyMember m, byte[][] minimums)
    {
        var tables = new CharacterTables([0], [0], [0], [1], [0], [new short[16]], minimums, new short[6],
            new int[66]);
        var levels = new Levels(tables, [], SpellIndex.Of([]), new CreatureTable(), new GameRandom(1), null!);
        return new Training([m], tables, null!, levels, null!);
    }

    [Fact]
    public void ASkillCostsThePointsMissingToItsNextLevel()
    {
        var m = new PartyMember();
        // 275 points is level 2 (100 + 150); level 3 needs 475, so 200 are missing.
        m.SkillPoints[1] = 275;

        Assert.Equal((3 + 4) * 200, TrainingOf(m, Minimums()).SkillPrice(0, 1));
    }

    [Fact]
    public void AnOfferedRoleWhoseMinimumsTheMemberMissesIsShort()
    {
        var m = new PartyMember();
        m.Abilities[0] = 12;
        var minimums = Minimums();
        // The smithy offers roles 4, 6, 7, 8 and 10; role 4 asks 15 Strength.
        minimums[4][0] = 15;
        var training = TrainingOf(m, minimums);

        training.OfferRoles(0, Training.Smith);

        Assert.Equal(Training.Short, training.Roles[4]);
        Assert.Equal(3, training.Shortfalls[4][0]);
        Assert.Equal(Training.Offered, training.Roles[6]);
        Assert.Equal(Training.NotOffered, training.Roles[5]);
    }

    private static byte[][] Minimums() => [.. Enumerable.Range(0, 15).Select(_ => new byte[8])];
}
