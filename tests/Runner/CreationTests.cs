using QUAVIRA.Content.Saves;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;
using Xunit;

namespace QUAVIRA.Tests.Runner;

/// <summary>
/// Character creation as a new game opens it, on creation content made here: the executable's
/// tables it would read are written in the test, since its hash check lets no test file through.
/// </summary>
public class CreationTests
{
    private const int Race = 2, Female = 1, Role = 3, Lowest = 7, Skill = 14;

    /// <summary>The continue ball's argument on the creation screens.</summary>
    private const int Continue = 5;

    /// <summary>An install with none of the original's files.</summary>
    internal sealed class NoFiles : IGameFiles
    {
        public bool Exists(string path) => false;
        public byte[] Read(string path) => throw new FileNotFoundException(path);
    }

    /// <summary>A string table whose every string reads "x".</summary>
    internal static StringTable Strings { get; } =
        new([.. Enumerable.Range(0, 10000).Select(id => new StringEntry(id, 0))], "x\0"u8.ToArray());

    /// <summary>
    /// Ten races with one likeness per sex, every role ranking the abilities in ability order
    /// and able to train every skill, 8-sided hit dice, and item 50 the gold.
    /// </summary>
    internal static CreationContent Content()
    {
        var characters = new CharacterTables(new int[15], new int[15], new int[15], [.. Enumerable.Repeat(8, 15)],
            new int[15], [.. Enumerable.Range(0, 10).Select(_ => new short[16])],
            [.. Enumerable.Range(0, 15).Select(_ => new byte[8])], new short[6], new int[66]);
        var creation = new CreationTables(new short[20], new short[20], [.. Enumerable.Range(0, 120).Select(i => (byte)(i % 8))],
            new short[80], new short[16], new short[20], [.. Enumerable.Repeat((short)1, 20)],
            [.. Enumerable.Repeat((byte)1, 33 * 15)], 1.0);
        ItemKind[] kinds = [.. Enumerable.Range(0, 60).Select(id => new ItemKind { Category = id == Inventory.GoldKind ? ItemKind.Gold : (short)0 })];
        return new CreationContent(characters, creation, kinds, [new IconSize(1, 1)], [], _ => "",
            CreationTexts.From(Strings.Text), new ClassicCreationLayout(new ClassicSheetLayout(null, FontMetrics.None), _ => 0),
            InnTexts.From(Strings.Text));
    }

    /// <summary>Turns the town until the screen lays the element, then clicks its middle.</summary>
    internal static void Click(TownGame town, ScreenKind screen, int command, int argument)
    {
        for (int turn = 0; turn < 5; turn++)
        {
            ScreenFrame frame = town.Turn(0, 0, PointerButtons.None, 500, []);
            QUAVIRA.HostApi.ScreenElement[] shown = [.. frame.ElementSpan.ToArray()
                .Where(e => frame.Kind == screen && e.Command == command && e.Argument == argument)];
            if (shown.Length == 0) continue;
            town.Turn((short)((shown[0].Left + shown[0].Right) / 2), (short)((shown[0].Top + shown[0].Bottom) / 2),
                PointerButtons.LeftPressed, 16, []);
            return;
        }
        Assert.Fail($"{screen} laid no {command} {argument}");
    }

    [Fact]
    public void A_new_game_makes_the_member_chosen_and_refuses_a_point_past_the_pool()
    {
        var roster = new RosterFile(null);
        var town = new NewGame(new NoFiles(), Content(), TownBuildingTests.Town(), roster, 1).Town;

        // The race, the sex and the role; one likeness per race and sex skips its picker.
        Click(town, ScreenKind.Creation, (int)CreationCommand.Picture, Race);
        Click(town, ScreenKind.Creation, (int)CreationCommand.Picture, Female);
        Click(town, ScreenKind.Creation, (int)CreationCommand.Picture, Role);
        // The whole pool and one point more on the lowest ability: the extra point is refused,
        // and the continue ball comes once the pool is spent.
        town.Turn(0, 0, PointerButtons.None, 500, []);
        var member = town.Creation!.Member;
        int pool = ((AbilityPoints)town.Creation.Request!).Points, spent = member.Abilities[Lowest] + pool;
        for (int point = 0; point <= pool; point++)
        {
            Click(town, ScreenKind.Creation, (int)CreationCommand.Ability, Lowest);
        }
        Assert.Equal(spent, member.Abilities[Lowest]);
        Click(town, ScreenKind.Creation, (int)CreationCommand.Continue, Continue);
        // The role starts two skills, so one pick is left, and then the name.
        Click(town, ScreenKind.Creation, (int)CreationCommand.Skill, Skill);
        Click(town, ScreenKind.Creation, (int)CreationCommand.Continue, Continue);
        town.Turn(0, 0, PointerButtons.None, 500, []);
        town.Turn(0, 0, PointerButtons.None, 16, "ann\r"u8.ToArray());

        Assert.Null(town.Creation);
        PartyMember made = roster.Read(0);
        Assert.Equal((Race, Female, Role, "Ann"), (made.Race, made.Sex, made.ClassCode, made.NameText));
        Assert.Equal(spent, made.Abilities[Lowest]);
        Assert.Equal(100, made.SkillPoints[Skill]);
    }
}
