using QUAVIRA.Content.Saves;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Screens;
using Xunit;

namespace QUAVIRA.Tests.Runner;

/// <summary>
/// A town's buildings as the hub opens them, on town content made here. The shops read their
/// tables from the executable, whose hash check lets no test file through, so the Inn is the
/// building reached.
/// </summary>
public class TownBuildingTests
{
    /// <summary>Shop n of the first town sits on map cell 100 + n; the Inn is shop 7.</summary>
    private const int Cells = 100, InnShop = 7;

    /// <summary>A town map whose whole view is the Inn's cell.</summary>
    private sealed class InnEverywhere : ITownMap
    {
        public ushort ValueAt(int town, int frame, int x, int y) => Cells + InnShop;
    }

    /// <summary>The three towns' hub, its shops' cells in the first town only.</summary>
    internal static TownContent Town() => new(new InnEverywhere(),
        new TownMapTables([[.. Enumerable.Range(Cells, 16).Select(v => (ushort)v)], [], []], [[], [], []], 0),
        TownHubTexts.From(CreationTests.Strings),
        new TownHubPictures(new(20, 20), new(20, 20), new(41, 40), new(29, 29), new(29, 29),
            TownHubPictures.SharedOption, TownHubPictures.SharedStep, TownHubPictures.SharedSkull));

    [Fact]
    public void The_hub_opens_the_inn_whose_roster_joins_the_party_up_to_six()
    {
        var roster = new RosterFile(null);
        for (int slot = 0; slot < 7; slot++) roster.Write(slot, new PartyMember(), Inn.AtTheInn);
        var town = new TownGame(new CreationTests.NoFiles(), CreationTests.Content(), Town(), roster, new GameRandom(1));
        town.OpenHub(0);

        town.Turn(300, 100, PointerButtons.LeftPressed, 16, []);
        Assert.NotNull(town.Inn);
        for (int slot = 0; slot < 7; slot++) CreationTests.Click(town, ScreenKind.Inn, (int)InnCommand.Roster, slot);

        // Six join and the roster marks them in the party; the seventh is refused and stays at the Inn.
        Assert.Equal(6, town.Party.Count);
        Assert.Equal([Inn.InTheParty, Inn.InTheParty, Inn.InTheParty, Inn.InTheParty, Inn.InTheParty,
            Inn.InTheParty, Inn.AtTheInn], roster.Values.Take(7));
    }
}
