/*
 * Has member 0 give 1000 gold from slot 0 to merchant creature 1. It checks that the member's
 * attitude toward species 3 rises by a draw from GameRandom(1) modulo 100, plus 2.
 */
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.World;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>A member's trade with a merchant.</summary>
public class NpcTradeTests
{
    [Fact]
    public void Gold_given_from_the_first_slot_warms_by_its_amount()
    {
        var party = new Party();
        party[0] = new PartyMember();
        // The gold's amount, 1000, is kept in the slot's Charges.
        party[0].Items[0].Id = Inventory.GoldKind;
        party[0].Items[0].Charges = 1000;
        var creatures = new CreatureTable();
        creatures[1].Mind = new NpcMind();
        creatures[1].Species = 3;
        var kinds = Enumerable.Range(0, 51).Select(_ => new ItemKind()).ToArray();
        // The 51 kinds cover indices 0 to 50; only the gold kind gets category 12.
        kinds[Inventory.GoldKind].Category = 12;
        var npc = new NpcTalk(null, creatures, new ObjectWorld(), party, new int[Party.Size]);

        new NpcTrade(npc, kinds, null, new GameRandom(1), new Seams(party)).Give(1, 0, 0);

        // A fresh GameRandom(1) gives the same first draw the trade took: 79, so the expected
        // attitude is 81.
        Assert.Equal(new GameRandom(1).Next(100) + 2, party[0].Attitudes[3]);
    }

    /// <summary>Removing gold from slot 0 empties it in place, as the inventory does.</summary>
    private sealed class Seams(Party party) : INpcTradeSeams
    {
        public int SalePrice(int member, int kind, int slot) => 0;
        public ITraitQueries Traits => null;
        public void NpcReacts(int npc, int by, int act, int argument) { }
        public void Gold(int member, int amount) { }
        public void GiveItem(int member, int kind) { }
        /// <summary>
        /// Removing zeroes the slot's Charges in place and leaves its Id as it was.
        /// </summary>
        public void RemoveItem(int member, int slot) => party[member].Items[slot].Charges = 0;
        public void TellStock(int npc, int entry, int kind, int price) { }
        public void TellRegisters(int npcNumber, int member) { }
        public void CannotPay(int member) { }
        public void Line(TradeLine line, int member, int kind, int price) { }
    }
}
