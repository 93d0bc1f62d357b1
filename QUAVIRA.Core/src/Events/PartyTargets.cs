/*
 * Picks a random living party member, or returns the caller's fallback when none qualifies.
 */
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Events;

/// <summary>ObeliskRandomTarget (sub_401700): a random living party member.</summary>
public sealed class PartyTargets
{
    private CreatureTable creatures;
    private IPartyRoster party;
    private GameRandom random;

    public PartyTargets(CreatureTable creatures, IPartyRoster party, GameRandom random)
    {
        this.creatures = creatures;
        this.party = party;
        this.random = random;
    }

    public int FindATarget(int fallback)
    {
        Span<int> candidate = stackalloc int[6];
        int count = 0;
        foreach (int h in party.Slots)
            if (creatures[h].InUse != 0 && party.LifeState(h) == 0)
                candidate[count++] = h;

        // With no living member in use, the fallback comes back unchanged and no random draw is
        // made.
        if (count == 0) return fallback;
        int chosen;
        // The draw is retried while a second draw, bounded by the chosen member's march order,
        // comes out above 1.
        do { chosen = candidate[random.Next(count)]; } while (random.Next(party.MarchOrder(chosen)) > 1);
        return chosen;
    }
}
