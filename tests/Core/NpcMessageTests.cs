/*
 * Sends a response through NpcLocalMessages while no creature script runs, and checks that exactly
 * one message is queued, addressed to member 1. The dialogue's Member and the second entry of
 * PartyOrder both hold 1.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.World;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>A creature's own script speaking to the party.</summary>
public class NpcMessageTests
{
    [Fact]
    public void A_response_while_no_npc_runs_reaches_a_later_member()
    {
        var party = new Party();
        var dialogue = new DialogueTalk(party, new WorldStates(new byte[WorldStates.PerSpoke], 0), new short[256]) { Member = 1 };
        // Npc set to -1 marks that no creature's script is running.
        var npc = new NpcTalk(dialogue, new CreatureTable(), new ObjectWorld(), party, new int[Party.Size]) { Npc = -1 };
        npc.PartyOrder.AddRange([0, 1]);
        var messages = new NpcMessages(npc, null);

        new NpcLocalMessages(npc, messages).Response("Well met"u8.ToArray(), 10, 0, 0, 0, 0);

        Assert.Equal(1, Assert.Single(messages.Queue).Member);
    }
}
