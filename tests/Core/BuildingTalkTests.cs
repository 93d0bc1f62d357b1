using QUAVIRA.Core;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Screens;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>A guildmaster's talk as the town opens it, its stock set after the constructor.</summary>
public class BuildingTalkTests
{
    [Fact]
    public void TheOpeningScriptsShopItemReachesTheStock()
    {
        // ADD_SHOP_ITEM shop 1, item 42, then END.
        var script = new DialogueScript([50, 1, 0, 42, 0, 1], ScriptStrings.Empty, ScriptStrings.Empty);
        var stock = new ShopStock();
        _ = new BuildingTalk(0, "", script, new TownParty(), new WorldStates(new byte[WorldStates.PerSpoke], 0),
            new short[1], null!, null!, [], null!, new GameRandom(1), null!) { Stock = stock };

        Assert.Equal((42, 1), (stock.List[1].Ids[0], stock.List[1].Counts[0]));
    }
}
